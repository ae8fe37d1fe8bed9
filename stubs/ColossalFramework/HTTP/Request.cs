// Stand-in for the framework's HTTP requests: nothing is sent out; a request completes at once with no reply (offline).
using System;

namespace ColossalFramework.HTTP
{
	public class Request
	{
		// The method and address are not used: nothing goes out.
		public Request(string method, string uri)
		{
		}

		// Nothing is sent, so the headers go nowhere.
		public void AddHeader(string name, string value)
		{
		}

		// Offline: the request is not sent, and the callback gets it back at once without a reply.
		public void Send(Action<Request> callback)
		{
			if (callback != null)
			{
				callback(this);
			}
		}
	}
}
