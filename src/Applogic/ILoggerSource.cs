/*
 * Lets a log caller identify itself by a class name string.
 */
namespace Garvotia.SGS.Applogic
{
	public interface ILoggerSource
	{
		string ClassName
		{
			get;
		}
	}
}
