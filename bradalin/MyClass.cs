/*
 * Declares an empty public class whose public parameterless constructor does nothing.
 */
namespace bradalin
{
	public class MyClass
	{
		public MyClass ()
		{
		}
	}
}
