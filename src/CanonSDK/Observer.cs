/*
 * Implementers receive UpdateWindow calls that name the sending Observable and pass an integer
 * message and integer data.
 */
namespace CanonSDK
{
	public interface Observer
	{
		void UpdateWindow(Observable from, 
			int msg, 
			int data);
	}
}
