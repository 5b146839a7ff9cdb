/*
 * Namespace holding an empty class with only a parameterless constructor.
 */
namespace Galvavio.XSLTNET
{
	public class ManagedModule
	{
		public ManagedModule()
		{
		}
	}
}
