using System;
using System.Collections;
using UnityEngine;
using britevex.canvas;

namespace britevex.comm
{
	/// <summary>
	/// GETs JSON from the API server and hands the body to a handler when it arrives; the body is
	/// null when the request failed.
	/// </summary>
	public static class NetCommsLib
	{
		static Coroutine lastFetch;

		public static void getJSONData(string path, bool includecookie, Action<string> handler)
		{
			lastFetch = Phone.thePhone.StartCoroutine(coGetJSONData(SplashController.url + "/" + path, includecookie, handler));
		}

		static IEnumerator coGetJSONData(string url, bool includecookie, Action<string> handler)
		{
			WWW request = new WWW(url, null, Phone.thePhone.getHeadersForRequest(includecookie));
			yield return request;
			if (request.error != null)
			{
				SM_Debug.LogError("NetCommsLib: " + url + " failed: " + request.error);
			}
			handler(request.error == null ? request.text : null);
			request.Dispose();
		}

		public static IEnumerator waitForJSONFetch()
		{
			yield return lastFetch;
		}
	}
}
