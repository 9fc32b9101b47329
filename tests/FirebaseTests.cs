/*
 * Checks the app's Firebase use from outside: the auth identity, the realtime database tree under
 * /production/users/ followed by the user id, analytics events and push messages, all read back
 * from the in-process Firebase objects. Tests wait for the listening log line before reading the
 * tree, because the paths are built from the id that line reports. Json dumps a subtree and fails
 * with the path when nothing is stored there, and Param reads one parameter of an analytics event.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Firebase.Analytics;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;
using britevex;
using britevex.backpack;
using britevex.types;

namespace Tests
{
	public class FirebaseTests
	{
		/// <summary>
		/// Prefix of the log line written once signed in and listening. The user id follows it, so
		/// counting the prefix counts sign-ins of any user.
		/// </summary>
		const string Listening = "FirebaseController: Firebase logged in and listening: /production/users/";

		[Fact]
		public void Start_signs_in_anonymously_and_records_the_app_info_under_the_user()
		{
			using AppScene app = new AppScene();
			app.WaitForLog(Listening);

			string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
			// While the user is anonymous, the login token's id is the Firebase uid.
			Assert.Equal(uid, UserController.theUserController.getLoginToken().id);
			Assert.Contains(Listening + uid, app.Log);
			// Exactly one child under version: the app info is written once, under a key the test
			// does not inspect.
			JProperty record = Assert.Single(Json("/production/users/" + uid + "/version").Properties());
			Assert.Equal("1.32", (string)record.Value["app_version"]);
			Assert.Equal("Handheld_Stand-in Phone", (string)record.Value["device_type"]);
			Assert.Equal("Other_Android OS 9 / API-28", (string)record.Value["os_version"]);
		}

		[Fact]
		public void Login_token_replaces_the_anonymous_user_and_logout_returns_to_anonymous()
		{
			using AppScene app = new AppScene();
			app.WaitForLog(Listening);
			string anonymous = FirebaseAuth.DefaultInstance.CurrentUser.UserId;

			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.WaitForLog(Listening + "1");
			Assert.Equal("user-1", FirebaseAuth.DefaultInstance.CurrentUser.UserId);
			// The previous user is signed out before the custom-token sign-in.
			Assert.True(app.Log.IndexOf("Firebase Auth: signed out") < app.Log.IndexOf("signed in with custom token as user-1"));

			app.Do("tap LoginEngine Action_Logout");
			// Three listening lines: the first anonymous user, user 1, and a new anonymous user
			// after the logout.
			app.Until(() => app.Count(Listening) == 3, "anonymous again");
			string again = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
			Assert.NotEqual("user-1", again);
			Assert.NotEqual(anonymous, again);
			Assert.Equal(again, UserController.theUserController.getLoginToken().id);
			Assert.Contains(Listening + again, app.Log);
		}

		[Fact]
		public void A_token_that_cannot_sign_in_falls_back_to_anonymous()
		{
			using AppScene app = new AppScene();
			// The user is posted straight to the server with an unusable firebase_token, so the
			// login succeeds but the custom-token sign-in fails.
			string body = "{\"email\":\"ann@example.com\",\"password\":\"secret1\",\"first_name\":\"Ann\",\"last_name\":\"Lee\",\"firebase_token\":\"not-a-token\"}";
			using (HttpClient http = new HttpClient())
				Assert.Equal(201, (int)http.PostAsync(app.Server.BaseUrl + "/users", new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode);
			app.WaitForLog(Listening);

			app.LogIn("ann@example.com", "secret1");
			app.WaitForLog("SignInWithCustomTokenAsync encountered an error");
			app.Until(() => app.Count(Listening) == 2, "anonymous sign-in after the failure");
			string uid = FirebaseAuth.DefaultInstance.CurrentUser.UserId;
			Assert.NotEqual("user-1", uid);
			Assert.Contains(Listening + uid, app.Log);
		}

		[Fact]
		public void App_info_is_not_sent_again_on_a_start_with_the_same_values()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.WaitForLog(Listening + "1");
			Assert.Single(Json("/production/users/1/version").Properties());

			app.Restart();
			app.Until(() => app.Count(Listening + "1") == 2, "listening again after the restart");
			// A restart with unchanged values adds no second version record.
			Assert.Single(Json("/production/users/1/version").Properties());
		}

		[Fact]
		public void Refresh_marker_event_for_mobile_refreshes_the_marker_and_is_deleted()
		{
			using AppScene app = new AppScene();
			app.WaitForMarkers(1);
			app.WaitForLog(Listening);
			string user = "/production/users/" + UserController.theUserController.getLoginToken().id;
			string uuid = TattooEngine.theTattooEngine.getActiveMarkers()[0].uuid;
			int fetches = app.Count("SM: TattooEngine: fetching tattoos");

			// Three events, of which only the first is both refresh_marker and for_mobile. Only it
			// triggers a refresh and is deleted; the other two stay.
			app.Do("db " + user + "/events [{\"event_name\":\"refresh_marker\",\"data\":\"" + uuid + "\",\"for_mobile\":true},"
				+ "{\"event_name\":\"refresh_marker\",\"data\":\"" + uuid + "\",\"for_mobile\":false},"
				+ "{\"event_name\":\"other\",\"data\":\"" + uuid + "\",\"for_mobile\":true}]");
			app.Until(() => app.Count("SM: TattooEngine: fetching tattoos") > fetches, "the marker refresh");
			app.Until(() => FirebaseDatabase.DumpJson(user + "/events/0") == null, "the event deleted");
			Assert.Equal(1, app.Count("FirebaseController: Refreshing Marker:  " + uuid));
			JArray events = JArray.Parse(FirebaseDatabase.DumpJson(user + "/events"));
			// Deleting index 0 leaves a null slot, and the other entries keep their indexes.
			Assert.Equal(JTokenType.Null, events[0].Type);
			Assert.False((bool)events[1]["for_mobile"]);
			Assert.Equal("other", (string)events[2]["event_name"]);

			// A payload that is not a list is logged as a read failure.
			app.Do("db " + user + "/events \"not a list\"");
			app.WaitForLog("FirebaseController:  Failed to read Firebase payload");
		}

		[Fact]
		public void Location_moves_beyond_the_thresholds_are_written_and_the_token_saved()
		{
			using AppScene app = new AppScene();
			app.WaitForLog(Listening);
			string user = "/production/users/" + UserController.theUserController.getLoginToken().id;

			// Latitude, longitude and altitude. The first fix is always written and also saved in
			// the cached login token.
			app.Do("location 52.5 13.25 40");
			app.WaitForLog("Starting Location Services");
			app.Do("wait 0.2");
			JObject first = (JObject)Assert.Single(Json(user + "/geolocation").Properties()).Value;
			Assert.Equal(52.5, (double)first["latitude"]);
			Assert.Equal(13.25, (double)first["longitude"]);
			Assert.Equal(40, (double)first["altitude"]);
			Assert.NotNull(first["timestamp"]);
			LoginToken saved = Storage.LoadData<LoginToken>(Path.Combine(app.DataPath, "cache", "loginToken.smdat"));
			Assert.Equal(40f, saved.geodata.altitude);

			// Moving 0.0009 degrees and 99 m in altitude from the written fix stays within the
			// thresholds, so nothing new is written. At 141 the altitude differs by 101, and a
			// second entry appears.
			app.Do("location 52.5009 13.2509 139");
			app.Do("wait 0.2");
			Assert.Single(Json(user + "/geolocation").Properties());
			app.Do("location 52.5 13.25 141");
			app.Do("wait 0.2");
			Assert.Equal(2, Json(user + "/geolocation").Count);

			// after a restart the service has no fix until the first one, which is a small move
			app.Restart();
			app.Do("wait 1.5");
			app.Do("location 52.5005 13.25 141");
			app.Until(() => app.Count("Starting Location Services") == 2, "the first fix after the restart");
			app.Do("wait 0.2");
			// Still two writes, so the small move after the restart adds none.
			Assert.Equal(2, app.Count("Writing location"));
		}

		[Fact]
		public void A_comma_locale_still_writes_the_app_version_timestamp_and_location_fields_with_points()
		{
			// Runs the whole scene under a culture that uses comma decimals. The asserts check
			// that the version, the timestamp and the lat field still come out with points.
			AppScene.UnderCommaLocale(() =>
			{
				using AppScene app = new AppScene();
				app.WaitForLog(Listening);
				string user = "/production/users/" + UserController.theUserController.getLoginToken().id;
				Assert.Equal("1.32", (string)Assert.Single(Json(user + "/version").Properties()).Value["app_version"]);

				app.Do("location 52.5 13.25 40");
				app.WaitForLog("Starting Location Services");
				app.Do("wait 0.2");
				JObject fix = (JObject)Assert.Single(Json(user + "/geolocation").Properties()).Value;
				// ParseExact throws unless the timestamp uses invariant month/day/year form, which
				// fails the test.
				DateTime.ParseExact((string)fix["timestamp"], "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				Assert.Equal("52.5", new LoginToken_GeoData { latitude = 52.5f }.ToDictionary()["lat"]);
			});
		}

		[Fact]
		public void Errors_go_to_analytics_with_the_user_id_once_the_token_has_one()
		{
			using AppScene app = new AppScene();
			// Logged before sign-in, when the token has no id yet, so this error must not reach
			// analytics.
			SM_Debug.LogError("error before sign-in");
			app.WaitForLog(Listening);
			SM_Debug.LogError("error after sign-in");

			Assert.DoesNotContain(FirebaseAnalytics.LoggedEvents, e => Param(e, "message") == "error before sign-in");
			LoggedEvent logged = Assert.Single(FirebaseAnalytics.LoggedEvents, e => Param(e, "message") == "error after sign-in");
			// The event name and the user_id parameter come from the token at the time of logging.
			Assert.Equal("Error_Unity_Android", logged.Name);
			Assert.Equal(UserController.theUserController.getLoginToken().id, Param(logged, "user_id"));
		}

		[Fact]
		public void Push_notification_shows_title_and_body_and_control_messages_are_ignored()
		{
			using AppScene app = new AppScene();
			// The first word is the title and the rest is the body. The window shows them joined
			// by a colon, with only the OK button.
			app.Do("message Sale Two tattoos for one");
			app.Do("wait 0.1");
			Assert.Equal("Sale: Two tattoos for one", app.Text("GeneralWarningWindow_Text"));
			Assert.True(app.Active("GeneralWarningWindow_OKButton"));
			Assert.False(app.Active("GeneralWarningWindow_DismissButton"));
			Assert.False(app.Active("GeneralWarningWindow_UpdateButton"));

			app.Do("tap MessageCanvasController Action_Dismiss");
			// Control message types are ignored: none opens the window or sets its text.
			foreach (string type in new[] { "message_deleted", "send_event", "send_error" })
				FirebaseMessaging.DeliverMessage(new FirebaseMessage { MessageType = type, Notification = new FirebaseNotification { Title = "Control", Body = type } });
			app.Do("wait 0.1");
			Assert.False(app.Active("GeneralWarningWindow"));
			Assert.Equal("", app.Text("GeneralWarningWindow_Text"));
		}

		static JObject Json(string path)
		{
			string json = FirebaseDatabase.DumpJson(path);
			Assert.True(json != null, "nothing at " + path);
			return JObject.Parse(json);
		}

		static string Param(LoggedEvent e, string name)
		{
			// A missing parameter gives the default pair, so the result is that pair's default
			// Value rather than an exception.
			return e.Parameters.FirstOrDefault(p => p.Key == name).Value;
		}
	}
}
