/*
 * Single-method logging sink implemented by Egais' nested _Log class.
 */
namespace Plugin.EGAIS
{
	interface ILog
	{
		void toLog (string text);
	}
}
