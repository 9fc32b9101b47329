// Test helper: the replacement server in-process on a free loopback port and the start's scene
// built against it, with the Unity log captured.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using ApiServer;
using Example;
using UnityEngine;
using Xunit;
using britevex;
using britevex.canvas;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public sealed class AppScene : IDisposable
	{
		static readonly HttpClient http = new HttpClient();

		public readonly Server Server;
		public readonly string DataPath;
		public SceneBuilder Scene;
		readonly StringBuilder log = new StringBuilder();
		readonly TextWriter capture;
		readonly TextWriter originalOut = Console.Out;

		public AppScene(bool start = true)
		{
			capture = TextWriter.Synchronized(new StringWriter(log));
			Console.SetOut(capture);
			Server = new Server();
			Server.Log = capture;
			Server.Start(0);
			DataPath = Path.Combine(Path.GetTempPath(), "app-test-" + Guid.NewGuid().ToString("N"));
			if (start)
				Start();
		}

		public string Log
		{
			// the synchronized writer locks on itself while it writes
			get { lock (capture) return log.ToString(); }
		}

		// Starts the app as the phone would: fresh process state, the scene loaded.
		public void Start()
		{
			ResetProcessState();
			Scene = SceneBuilder.Build(Server.BaseUrl, DataPath);
			EngineHost.Frame();
		}

		// Quits the app and starts it again on the same data folder.
		public void Restart()
		{
			EngineHost.Reset();
			Start();
		}

		public string Do(string command)
		{
			return Example.Program.Run(Scene, command);
		}

		public void Until(Func<bool> condition, string what, float timeout = 15f)
		{
			Assert.True(EngineHost.RunUntil(condition, timeout), "timed out waiting for " + what + "\n" + Tail());
		}

		public void WaitForLog(string text, float timeout = 15f)
		{
			Until(() => Log.Contains(text), "log \"" + text + "\"", timeout);
		}

		public int Count(string text)
		{
			string all = Log;
			int n = 0;
			for (int i = all.IndexOf(text, StringComparison.Ordinal); i >= 0; i = all.IndexOf(text, i + text.Length, StringComparison.Ordinal))
				n++;
			return n;
		}

		public GameObject Find(string name)
		{
			GameObject go = Scene.Find(name);
			Assert.True(go != null, "no object " + name);
			return go;
		}

		public T Get<T>(string name) where T : Component
		{
			return Find(name).GetComponent<T>();
		}

		public string Text(string name)
		{
			return Get<UnityEngine.UI.Text>(name).text;
		}

		public bool Active(string name)
		{
			return Find(name).activeSelf;
		}

		// Waits until the engine has fetched and loaded the markers (PLAYBACK state).
		public void WaitForMarkers(int count)
		{
			Until(() => TattooEngine.theTattooEngine.getActiveMarkers().Count == count
				&& Log.Contains("Transitioning to state MARKER_PLAYBACK")
				&& Find("AROrigin").GetComponent<AROrigin>().numberOfMarkers == count, count + " markers loaded");
		}

		// The phone runs one request at a time (the start's version check, the connection check
		// every 5 s): a tap's request waits for the one that is out, and a test waits for it too.
		public void WaitForPhoneIdle()
		{
			FieldInfo active = typeof(britevex.comm.Phone).GetField("activeRequest", BindingFlags.NonPublic | BindingFlags.Instance);
			Until(() => active.GetValue(britevex.comm.Phone.thePhone) == null, "the phone to be idle");
		}

		public void RegisterOnServer(string email, string password, string first = "Ann", string last = "Lee")
		{
			string body = "{\"email\":\"" + email + "\",\"password\":\"" + password + "\",\"first_name\":\"" + first + "\",\"last_name\":\"" + last + "\"}";
			HttpResponseMessage response = http.PostAsync(Server.BaseUrl + "/users", new StringContent(body, Encoding.UTF8, "application/json")).Result;
			Assert.Equal(201, (int)response.StatusCode);
		}

		public void LogIn(string email, string password)
		{
			Do("type LoginEmailField " + email);
			Do("type LoginPasswordField " + password);
			Do("tap CanvasController Action_LoginUser");
			Until(() => LoginEngine.theLoginEngine.isLoggedIn, "login");
		}

		// Runs a test on a phone whose locale writes decimals with a comma.
		public static void UnderCommaLocale(Action test)
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				test();
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		string Tail()
		{
			string all = Log;
			return all.Length > 4000 ? all.Substring(all.Length - 4000) : all;
		}

		// The app keeps static state that a new process would start without.
		static void ResetProcessState()
		{
			Globals.debugModeIsOn = false;
			Globals.captureModeIsOn = false;
			SMEventReceiver.StopTrackingCurrentMarker();
			SetStatic(typeof(SMEventReceiver), "FetchedMarkers", null);
			SetStatic(typeof(CanvasController), "clickedCount", 0);
			SetStatic(typeof(GuiButtonController), "RememberTotalNumberOfCameras", 0);
			SetStatic(typeof(WebViewController), "RSSContentCurrentItem", 0);
			SetStatic(typeof(FirebaseController), "FirebaseUser", null);
			SetStatic(typeof(FirebaseController), "fDatabaseRef", null);
			Firebase.Auth.FirebaseAuth.Reset();
			Firebase.Messaging.FirebaseMessaging.Reset();
		}

		static void SetStatic(Type type, string field, object value)
		{
			type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
		}

		public void Dispose()
		{
			EngineHost.Reset();
			Firebase.Database.FirebaseDatabase.Reset();
			Server.Dispose();
			Console.SetOut(originalOut);
			try { Directory.Delete(DataPath, true); } catch (IOException) { }
		}
	}
}
