<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:param name="title" select="'Books'"/>
	<xsl:template match="/">
		<catalog title="{$title}" count="{count(books/book)}"/>
	</xsl:template>
</xsl:stylesheet>
