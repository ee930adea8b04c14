/*
 * Declares a contract that turns text into bytes or speaks it.
 */
namespace Melmeza.Business.Services
{
	public interface INotifyFactory
	{
		byte[] GetNotify(string text);

		void Speak(string text);
	}
}
