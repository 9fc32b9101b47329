/*
 * Drives the app's account flows end to end through an AppScene. Each test registers users on the
 * in-process server, sends UI commands such as tap, type and toggle as strings through Do, and
 * then waits on screen text, log lines or server state before asserting. Checks the app must make
 * before sending anything are proven by a short wait followed by asserting that no matching
 * request is in the log. Refusals from the server are proven by the logged status code. Restart
 * tests check what the cached login and app tokens carry into the next start, and the static
 * helpers at the end build the type commands and fill the forms.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Reflection;
using ApiServer;
using Firebase.Messaging;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using britevex;
using britevex.backpack;
using britevex.comm;
using britevex.types;

namespace Tests
{
	public class AccountTests
	{
		/// <summary>
		/// One message shared by several paths: an empty login field, a 401 from the server, and an
		/// empty registration email. All three are asserted against this text.
		/// </summary>
		const string LoginError = "Your Email or Password is Incorrect. Please try again.";

		[Fact]
		public void Login_with_good_credentials_logs_in_saves_the_token_and_signs_in_to_Firebase()
		{
			using AppScene app = new AppScene();
			// The account must exist on the server before LogIn. As the first user it gets id 1,
			// which the voucher query and the Firebase name user-1 below depend on.
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");

			app.Until(() => app.Text("FadingMessageText") == "LOGGED IN", "LOGGED IN");
			app.WaitForLog("GET /tattoo_vouchers/?user_id=1 -> 200");
			app.WaitForLog("Firebase Auth: signed in with custom token as user-1");
			// Exactly two tattoo fetches must be logged by this point. A missing fetch or an extra
			// one fails the test.
			Assert.Equal(2, app.Count("SM: TattooEngine: fetching tattoos"));
			// The token is reloaded before it is read, so the asserts check what was saved rather
			// than only what is in memory.
			CacheManager.theCacheManager.loadLoginToken();
			LoginToken token = CacheManager.theCacheManager.getLoginToken();
			Assert.Equal("1", token.id);
			Assert.Equal("ann@example.com", token.email);
			Assert.Equal("Ann", token.first_name);
			Assert.Equal("Lee", token.last_name);
			// Only the cookie prefix is checked, because its value differs from one session to the
			// next.
			Assert.StartsWith("session=", token.cookie);
			CacheManager.theCacheManager.loadAppToken();
			Assert.Equal("ann@example.com", CacheManager.theCacheManager.getAppToken().last_used_email);
			// The app token also keeps the last used password, which the restart tests rely on to
			// log in again without input.
			Assert.Equal("secret1", CacheManager.theCacheManager.getAppToken().last_used_password);
		}

		[Fact]
		public void Login_refuses_an_empty_field_and_an_invalid_email_without_a_request_and_a_wrong_password_after_one()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();

			Type(app, "LoginEmailField", "ann@example.com");
			// A valid email with an empty password fails locally and shows the generic login
			// message.
			Type(app, "LoginPasswordField", "");
			app.Do("tap CanvasController Action_LoginUser");
			Assert.Equal(LoginError, app.Text("LoginErrorText"));
			Assert.True(app.Active("LoginErrorText"));

			Type(app, "LoginEmailField", "ann@example");
			Type(app, "LoginPasswordField", "secret1");
			app.Do("tap CanvasController Action_LoginUser");
			Assert.Equal("Email isn't valid.", app.Text("LoginErrorText"));
			// The short wait gives any stray request time to reach the log, so the absence check
			// below means no request was sent.
			app.Do("wait 0.3");
			Assert.DoesNotContain("POST /login", app.Log);

			Type(app, "LoginEmailField", "ann@example.com");
			Type(app, "LoginPasswordField", "secret2");
			app.Do("tap CanvasController Action_LoginUser");
			// A wrong password does reach the server, so the error appears only after the 401
			// round trip. An immediate assert here would race it.
			app.Until(() => app.Text("LoginErrorText") == LoginError, "login error");
			Assert.Contains("POST /login -> 401", app.Log);
			Assert.False(LoginEngine.theLoginEngine.isLoggedIn);
			// A refused login leaves the cached token without a cookie.
			Assert.Null(CacheManager.theCacheManager.getLoginToken().cookie);
		}

		[Fact]
		public void Register_with_a_new_email_creates_the_account_and_logs_in()
		{
			using AppScene app = new AppScene();
			app.WaitForPhoneIdle();
			FillRegistration(app, "bob@example.com", "Bob", "Ray", "secret1", "secret1");
			app.Do("tap CanvasController Action_RegisterUser");

			// Registration ends in a logged-in state without a separate LogIn call.
			app.Until(() => LoginEngine.theLoginEngine.isLoggedIn, "registration");
			Assert.Equal("LOGGED IN", app.Text("FadingMessageText"));
			User user = app.Server.Users.Single();
			Assert.Equal(("bob@example.com", "Bob", "Ray"), (user.Email, user.FirstName, user.LastName));
			// The server stores an MD5 hex digest of the password, so the typed text is hashed the
			// same way for the comparison.
			Assert.Equal(Server.Md5Hex("secret1"), user.PasswordMd5);
			LoginToken token = CacheManager.theCacheManager.getLoginToken();
			// The token id is the server's numeric user id as a string.
			Assert.Equal((user.Id.ToString(), "Bob", "Ray"), (token.id, token.first_name, token.last_name));
			Assert.Equal("bob@example.com", CacheManager.theCacheManager.getAppToken().last_used_email);
			app.WaitForLog("Firebase Auth: signed in with custom token as user-" + user.Id);
		}

		[Fact]
		public void Register_checks_agreement_confirmation_and_email_before_a_request_and_reports_a_taken_email()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();

			FillRegistration(app, "bob@example.com", "Bob", "Ray", "secret1", "secret1");
			// The checks run in order: agreement first, then the password confirmation, then the
			// empty email. Fixing each one exposes the next error.
			app.Do("toggle RegisterAgreeToggle off");
			app.Do("tap CanvasController Action_RegisterUser");
			Assert.Equal("You have to agree to the Terms & Conditions.", app.Text("RegistrationErrorText"));
			app.Do("toggle RegisterAgreeToggle on");
			Type(app, "RegisterConfirmField", "secret2");
			app.Do("tap CanvasController Action_RegisterUser");
			Assert.Equal("Passwords don't match. Please try again.", app.Text("RegistrationErrorText"));
			Type(app, "RegisterConfirmField", "secret1");
			Type(app, "RegisterEmailField", "");
			app.Do("tap CanvasController Action_RegisterUser");
			Assert.Equal(LoginError, app.Text("RegistrationErrorText"));
			app.Do("wait 0.3");
			// Still only the pre-registered user, so none of the three refusals created an
			// account.
			Assert.Single(app.Server.Users);

			Type(app, "RegisterEmailField", "ann@example.com");
			app.Do("tap CanvasController Action_RegisterUser");
			// A taken email is refused by the server, which results in both the inline error and a
			// warning window that names the email.
			app.Until(() => app.Text("RegistrationErrorText").StartsWith("Registration Failed"), "registration error");
			Assert.True(app.Active("GeneralWarningWindow"));
			Assert.Equal("An account already exists for ann@example.com . Account creation cancelled.", app.Text("GeneralWarningWindow_Text"));
			Assert.False(LoginEngine.theLoginEngine.isLoggedIn);
			Assert.Single(app.Server.Users);
		}

		[Fact]
		public void Update_account_changes_names_and_email_on_the_server_and_in_the_token_and_the_next_start_logs_in_with_it()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.Do("tap PopoverCanvasController Action_ShowAccountSettings");
			// The settings popover opens pre-filled with the logged-in email.
			Assert.Equal("ann@example.com", app.Get<InputField>("PopoverGUIAccount_Email").text);

			Type(app, "PopoverGUIAccount_Email", "ann.lee@example.com");
			Type(app, "PopoverGUIAccount_FirstName", "Anna");
			Type(app, "PopoverGUIAccount_LastName", "Leigh");
			app.WaitForPhoneIdle();
			app.Do("tap PopoverCanvasController Action_UpdateAccountSettings");

			app.Until(() => app.Text("FadingMessageText") == "ACCOUNT UPDATED", "ACCOUNT UPDATED");
			User user = app.Server.Users.Single();
			Assert.Equal(("ann.lee@example.com", "Anna", "Leigh"), (user.Email, user.FirstName, user.LastName));
			CacheManager.theCacheManager.loadLoginToken();
			LoginToken token = CacheManager.theCacheManager.getLoginToken();
			Assert.Equal(("ann.lee@example.com", "Anna", "Leigh"), (token.email, token.first_name, token.last_name));

			// the next start logs in with the new email
			app.WaitForPhoneIdle();
			// A second successful login after the restart works only if the cached credentials now
			// hold the updated email, because the server no longer knows the old one.
			app.Restart();
			app.Until(() => app.Count("POST /login -> 200") == 2 && LoginEngine.theLoginEngine.isLoggedIn, "login with the new email");
		}

		[Fact]
		public void Update_account_to_an_email_of_another_user_shows_the_account_error_and_keeps_the_token()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.RegisterOnServer("bob@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.Do("tap PopoverCanvasController Action_ShowAccountSettings");
			Type(app, "PopoverGUIAccount_Email", "bob@example.com");
			app.WaitForPhoneIdle();
			app.Do("tap PopoverCanvasController Action_UpdateAccountSettings");

			app.Until(() => app.Text("PopoverGUIAccount_Error") == "Update Failed. Please try again.", "account error");
			// The server answers 409 because another user holds this email.
			Assert.Contains("POST /users/1 -> 409", app.Log);
			Assert.Equal("An account already exists for bob@example.com . Account update cancelled.", app.Text("GeneralWarningWindow_Text"));
			Assert.Equal("ann@example.com", app.Server.Users[0].Email);
			// No success message follows the refusal.
			Assert.NotEqual("ACCOUNT UPDATED", app.Text("FadingMessageText"));
			// the refused email is not taken as the user's own, so the next start still logs in
			Assert.Equal("ann@example.com", UserController.theUserController.getLoginToken().email);
		}

		[Fact]
		public void Update_password_sets_it_on_the_server_and_the_next_start_logs_in_with_it()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.Do("tap PopoverCanvasController Action_ShowPasswordUpdate");
			FillPassword(app, "secret1", "newpass", "newpass");
			app.WaitForPhoneIdle();
			app.Do("tap PopoverCanvasController Action_PasswordUpdate");

			app.Until(() => app.Text("FadingMessageText") == "PASSWORD UPDATED", "PASSWORD UPDATED");
			// The server now stores the digest of the new password.
			Assert.Equal(Server.Md5Hex("newpass"), app.Server.Users[0].PasswordMd5);

			// the next start logs in with the new password
			app.WaitForPhoneIdle();
			app.Restart();
			// Two successful logins: the original one and the restart's, which needs the cached
			// password to have been updated as well.
			app.Until(() => app.Count("POST /login -> 200") == 2 && LoginEngine.theLoginEngine.isLoggedIn, "login with the new password");
		}

		[Fact]
		public void Update_password_checks_the_old_password_the_length_and_the_confirmation_before_a_request()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.Do("tap PopoverCanvasController Action_ShowPasswordUpdate");

			// A wrong old password is caught before any request, as the log check at the end
			// shows.
			FillPassword(app, "secret2", "newpass", "newpass");
			app.Do("tap PopoverCanvasController Action_PasswordUpdate");
			Assert.Equal("Incorrect Password", app.Text("PopoverGUIPassword_Error"));
			// Four characters, one short of the five-character minimum.
			FillPassword(app, "secret1", "abcd", "abcd");
			app.Do("tap PopoverCanvasController Action_PasswordUpdate");
			Assert.Equal("Invalid Password. Must be at least 5 characters long.", app.Text("PopoverGUIPassword_Error"));
			// Five characters passes the length check, but the confirmation differs in its last
			// character.
			FillPassword(app, "secret1", "abcde", "abcdf");
			app.Do("tap PopoverCanvasController Action_PasswordUpdate");
			Assert.Equal("Password and Confirmation don't match.", app.Text("PopoverGUIPassword_Error"));
			app.Do("wait 0.3");
			Assert.DoesNotContain("POST /users/1", app.Log);
			// The stored digest is unchanged after all three refusals.
			Assert.Equal(Server.Md5Hex("secret1"), app.Server.Users[0].PasswordMd5);
		}

		[Fact]
		public void Password_reset_for_a_known_email_sends_the_mail()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			Type(app, "PopoverGUIPasswordReset_EmailTextfield", "ann@example.com");
			app.Do("tap PopoverCanvasController Action_PasswordReset");

			app.Until(() => app.Active("GeneralWarningWindow"), "popup");
			Assert.Equal("An email has been sent to ann@example.com with a link to reset your password.", app.Text("GeneralWarningWindow_Text"));
			// Exactly one reset was recorded, for the entered email.
			Assert.Equal("ann@example.com", app.Server.PasswordResets.Single().Email);
		}

		[Fact]
		public void Password_reset_tapped_while_the_connection_check_is_out_is_sent_when_the_check_ends()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			// A bare TCP listener on a free loopback port becomes the connection-check target. It
			// accepts the connection but sends nothing until the test writes a reply, so the check
			// stays outstanding while the reset is tapped.
			TcpListener slowHost = new TcpListener(IPAddress.Loopback, 0);
			slowHost.Start();
			// Points the phone's connectivity test at the listener instead of the real server.
			Phone.thePhone.testURL = "http://127.0.0.1:" + ((IPEndPoint)slowHost.LocalEndpoint).Port + "/";
			Task<TcpClient> check = slowHost.AcceptTcpClientAsync();
			// The longer limit covers the time until the phone starts its next check and connects.
			app.Until(() => check.IsCompleted, "the connection check", 12f);

			Type(app, "PopoverGUIPasswordReset_EmailTextfield", "ann@example.com");
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			app.Do("wait 0.3");
			// Only now is the check answered. The request is read, and a minimal empty 200 with
			// Connection: close ends it. The reset tapped in the meantime must then still be sent.
			using (TcpClient client = check.Result)
			{
				NetworkStream stream = client.GetStream();
				// The single read takes the request off the socket; its content is not examined.
				stream.Read(new byte[4096], 0, 4096);
				byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				stream.Write(answer, 0, answer.Length);
			}
			slowHost.Stop();

			app.Until(() => app.Active("GeneralWarningWindow"), "popup");
			Assert.Equal("An email has been sent to ann@example.com with a link to reset your password.", app.Text("GeneralWarningWindow_Text"));
			Assert.Equal("ann@example.com", app.Server.PasswordResets.Single().Email);
		}

		[Fact]
		public void Password_reset_after_a_certificate_error_is_sent()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			Type(app, "PopoverGUIPasswordReset_EmailTextfield", "ann@example.com");
			// Switching to https against the plain http server makes the secure connection fail,
			// which the app logs as a self-signed certificate.
			britevex.canvas.SplashController.url = app.Server.BaseUrl.Replace("http://", "https://");
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			app.WaitForLog("Server is sending a self signed certificate");

			// With the URL restored, the second tap succeeds, and the single recorded reset shows
			// the first attempt never reached the server.
			britevex.canvas.SplashController.url = app.Server.BaseUrl;
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			app.Until(() => app.Active("GeneralWarningWindow"), "popup");
			Assert.Equal("ann@example.com", app.Server.PasswordResets.Single().Email);
		}

		[Fact]
		public void Password_reset_refuses_an_invalid_email_and_reports_an_unknown_one()
		{
			using AppScene app = new AppScene();
			app.WaitForPhoneIdle();
			// Without an @ this fails the local format check, so only the inline error shows.
			Type(app, "PopoverGUIPasswordReset_EmailTextfield", "nobody");
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			Assert.Equal("Invalid Email Address", app.Text("PopoverGUIPasswordReset_Error"));
			Assert.True(app.Active("PopoverGUIPasswordReset_Error"));

			Type(app, "PopoverGUIPasswordReset_EmailTextfield", "nobody@example.com");
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			// A well-formed email clears the inline error at once, before the server answers.
			Assert.False(app.Active("PopoverGUIPasswordReset_Error"));
			app.Until(() => app.Active("GeneralWarningWindow"), "popup");
			Assert.Equal("Could not reset password. Please check entered email is correct.", app.Text("GeneralWarningWindow_Text"));
			Assert.Contains("POST /password_resets -> 404", app.Log);
			// An unknown email gets a 404, and nothing is recorded.
			Assert.Empty(app.Server.PasswordResets);
		}

		[Fact]
		public void Logout_ends_the_session_clears_tokens_and_vouchers_and_goes_back_to_anonymous()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			// A voucher owned by user 1 makes the voucher cache non-empty, so that logout clearing
			// it can be seen.
			app.Server.Vouchers.Add(new Voucher { Id = 1, PurchaseToken = "tok-1", UserId = 1, StoreId = "1" });
			app.LogIn("ann@example.com", "secret1");
			app.WaitForLog("GET /tattoo_vouchers/?user_id=1 -> 200");
			app.WaitForLog("Firebase Auth: signed in with custom token");
			app.Until(() => CacheManager.theCacheManager.getVouchers().Count == 1, "voucher cached");
			// A topic subscription that logout is expected to remove.
			FirebaseMessaging.Subscribe("/topics/newuser");
			app.WaitForPhoneIdle();

			app.Do("tap LoginEngine Action_Logout");
			app.Until(() => app.Text("FadingMessageText") == "LOGGED OUT", "LOGGED OUT");
			Assert.Contains("POST /logout -> 200", app.Log);
			Assert.Empty(app.Server.Sessions);
			Assert.False(LoginEngine.theLoginEngine.isLoggedIn);
			LoginToken token = CacheManager.theCacheManager.getLoginToken();
			Assert.Null(token.cookie);
			Assert.Null(token.email);
			Assert.Null(CacheManager.theCacheManager.getAppToken().last_used_email);
			Assert.Empty(CacheManager.theCacheManager.getVouchers());
			Assert.DoesNotContain("/topics/newuser", FirebaseMessaging.SubscribedTopics);
			app.WaitForLog("Firebase Messaging: unsubscribed from /topics/newuser");
			// Two anonymous sign-ins: one at start and one after the logout.
			app.Until(() => app.Count("Firebase Auth: signed in anonymously") == 2, "anonymous sign-in");
		}

		[Fact]
		public void Next_start_with_saved_credentials_logs_in_passively()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.WaitForLog("Firebase Auth: signed in with custom token");
			app.WaitForPhoneIdle();

			app.Restart();
			app.Until(() => app.Count("POST /login -> 200") == 2, "second login");
			app.Until(() => LoginEngine.theLoginEngine.isLoggedIn, "logged in");
			app.WaitForLog("Firebase Auth: signed in with custom token as user-1");
			// A passive login shows no LOGGED IN message, unlike a login from the form.
			Assert.NotEqual("LOGGED IN", app.Text("FadingMessageText"));
			Assert.Equal(2, app.Server.Sessions.Count);
			// The needs-login state is entered only once across both starts, so the restart's
			// login skips it.
			Assert.Equal(1, app.Count("SM: LoginEngine: transitioning to state LES_NEEDS_LOGIN"));
		}

		[Fact]
		public void Start_offers_an_update_when_the_server_has_a_newer_version()
		{
			using AppScene app = new AppScene(start: false);
			// A server version above the app's 1.32 offers an optional update, so the dismiss
			// button is enabled.
			app.Server.Version.CurrentAppVersion = 1.4;
			app.Start();

			app.Until(() => app.Active("GeneralWarningWindow"), "update dialog");
			Assert.Equal(app.Server.Version.Message, app.Text("GeneralWarningWindow_Text"));
			Assert.True(app.Active("GeneralWarningWindow_UpdateButton"));
			Assert.True(app.Active("GeneralWarningWindow_DismissButton"));
			Assert.True(app.Get<Button>("GeneralWarningWindow_DismissButton").interactable);
			Assert.False(app.Active("GeneralWarningWindow_OKButton"));
		}

		[Fact]
		public void Start_makes_the_update_mandatory_below_the_minimum_and_shows_nothing_at_the_same_version()
		{
			using AppScene app = new AppScene(start: false);
			app.Server.Version.CurrentAppVersion = 1.4;
			// The app's 1.32 is below the 1.33 minimum, so the update is mandatory: dismiss is
			// shown but disabled.
			app.Server.Version.MinimumAppVersion = 1.33;
			app.Start();
			app.Until(() => app.Active("GeneralWarningWindow"), "update dialog");
			Assert.True(app.Active("GeneralWarningWindow_UpdateButton"));
			Assert.True(app.Active("GeneralWarningWindow_DismissButton"));
			Assert.False(app.Get<Button>("GeneralWarningWindow_DismissButton").interactable);

			// Both values equal the app's own version, so no dialog appears. The wait gives a late
			// dialog time to show before its absence is asserted.
			app.Server.Version.CurrentAppVersion = 1.32;
			app.Server.Version.MinimumAppVersion = 1.32;
			app.Restart();
			app.WaitForLog("Max allowed version on database 1.32 Minimum allowed version 1.32");
			app.Do("wait 0.2");
			Assert.False(app.Active("GeneralWarningWindow"));
		}

		[Fact]
		public void Connection_check_shows_the_bar_while_the_server_is_unreachable_and_hides_it_when_it_answers()
		{
			using AppScene app = new AppScene();
			app.WaitForPhoneIdle();
			Assert.False(app.Active("InternetConnectionBar"));
			// The port is kept so that the server can come back on the same address the app keeps
			// checking.
			int port = app.Server.Port;
			app.Server.Stop();

			app.Until(() => app.Active("InternetConnectionBar"), "connection bar", 12f);
			app.Server.Start(port);
			app.Until(() => !app.Active("InternetConnectionBar"), "connection bar hidden", 12f);
			// The bar is hidden once the app's root request gets a 200.
			Assert.Contains("GET / -> 200", app.Log);
		}

		/// <summary>
		/// Sends the text as the rest of the command. An empty text leaves the field empty, which
		/// the empty-field cases rely on.
		/// </summary>
		static void Type(AppScene app, string field, string text)
		{
			app.Do("type " + field + " " + text);
		}

		/// <summary>
		/// Turns the agreement toggle on first, so every form starts in an agreeing state; a test
		/// that needs it off flips it afterwards.
		/// </summary>
		static void FillRegistration(AppScene app, string email, string first, string last, string password, string confirm)
		{
			app.Do("toggle RegisterAgreeToggle on");
			Type(app, "RegisterEmailField", email);
			Type(app, "RegisterFirstnameField", first);
			Type(app, "RegisterLastnameField", last);
			Type(app, "RegisterPasswordField", password);
			Type(app, "RegisterConfirmField", confirm);
		}

		static void FillPassword(AppScene app, string old, string password, string confirm)
		{
			Type(app, "PopoverGUIPassword_OldPassword", old);
			Type(app, "PopoverGUIPassword_NewPassword", password);
			Type(app, "PopoverGUIPassword_ConfirmPassword", confirm);
		}
	}
}
