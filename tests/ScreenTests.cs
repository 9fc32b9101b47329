/*
 * UI tests drive the app's screens by calling controller handlers by name with "tap", entering
 * text with "type" and swiping by mouse or touch. They then check which objects are active, their
 * texts, the log and the local positions of sliding panels. A panel that is in view sits at x or y
 * 0. A hidden one sits off screen at x 2100 for the login and menu parents, or y 2800 for popovers
 * and the wizard. Several tests wait for both the slide and the pause state of TattooEngine,
 * because opening a panel pauses tracking and closing it resumes tracking. Tests that change
 * static state, such as the camera list, restore it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using britevex;
using britevex.canvas;
using britevex.comm;
using britevex.types;

namespace Tests
{
	public class ScreenTests
	{
		/// <summary>
		/// Opening the login window or menu slides it in and pauses tracking. Closing it slides it
		/// out and resumes tracking. The canvas link handlers and warning windows are then checked
		/// in order.
		/// </summary>
		[Fact]
		public void Menu_button_slides_login_or_menu_in_and_out_and_the_canvas_buttons_work()
		{
			using AppScene app = ArView();
			app.Do("tap GuiButtonController Action_TorchToggle");
			Assert.True(ARController.theController.isCameraFlashOn());

			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("LoginGuiParent", app) == 0f && TattooEngine.theTattooEngine.isPaused(), "login window in");
			Assert.True(app.Active("LoginGuiCanvas"));
			// Opening the login window also turns the camera flash off.
			Assert.False(ARController.theController.isCameraFlashOn());
			app.Do("tap CanvasController Action_ShowRegistrationWindow");
			Assert.True(app.Active("RegisterGuiCanvas") && !app.Active("LoginGuiCanvas"));
			app.Do("tap CanvasController Action_ShowLoginWindow");
			Assert.True(app.Active("LoginGuiCanvas") && !app.Active("RegisterGuiCanvas"));
			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("LoginGuiParent", app) == 2100f && !TattooEngine.theTattooEngine.isPaused(), "login window out");

			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			app.LogIn("ann@example.com", "secret1");
			// After login, the same button opens the menu instead of the login window.
			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("MenuGuiParent", app) == 0f && TattooEngine.theTattooEngine.isPaused(), "menu in");
			Assert.True(app.Active("MenuGUIMain"));
			// the menu button turns a quarter about z while the menu is in
			Assert.Equal("(0.0, 0.0, 0.7, 0.7)", app.Find("MenuButton").transform.rotation.ToString());
			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("MenuGuiParent", app) == 2100f && !TattooEngine.theTattooEngine.isPaused(), "menu out");
			Assert.Equal(Quaternion.identity, app.Find("MenuButton").transform.rotation);
			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("MenuGuiParent", app) == 0f, "menu in again");
			// Escape hides the menu at once, without the slide, and resets the button. Tracking
			// resumes afterwards.
			app.Do("key Escape");
			Assert.False(app.Active("MenuGuiParent") || app.Active("MenuGUIMain"));
			Assert.Equal(Quaternion.identity, app.Find("MenuButton").transform.rotation);
			app.Until(() => !TattooEngine.theTattooEngine.isPaused(), "tracking resumed");

			foreach (string handler in new[] { "Action_GotoURLForgotPass", "Action_GotoURLMain", "Action_GotoURLDemo",
				"Action_GotoURLShowTerms", "Action_GotoURLPrivacy", "Action_GotoURLArtistList", "Action_GotoURLMyAccount",
				"Action_GotoSupport", "Action_GotoURLMyTattoos", "Action_GotoURLBuyTattoo", "gotoURLAppStore" })
				app.Do("tap CanvasController " + handler);
			// Only the path and query of each opened URL is compared, so the host is not part of
			// the check. The main site and my-tattoos handlers both open the site root.
			string[] opened = app.Log.Split('\n').Where(l => l.StartsWith("Application.OpenURL: "))
				.Select(l => new Uri(l.Substring("Application.OpenURL: ".Length).Trim()).PathAndQuery).ToArray();
			Assert.Equal(new[] { "/my-account/lost-password/", "/", "/demo", "/terms-and-conditions/", "/privacy-policy/",
				"/artist-directory", "/my-account/", "/support", "/", "/soundwave-tattoos/" }, opened.Take(10));
			Assert.StartsWith("/store/apps/details?id=", opened[10]);

			string[] windows = { "InternetConnectionWindow", "CameraWarningWindow", "LocationWarningWindow", "FatalErrorWindow" };
			app.Do("tap CanvasController setFatalError");
			// Each warning replaces the one before it, so only one of the four windows is active
			// at a time.
			Assert.Equal(new[] { "FatalErrorWindow" }, windows.Where(app.Active));
			app.Do("tap CanvasController showInternetWarning");
			Assert.Equal(new[] { "InternetConnectionWindow" }, windows.Where(app.Active));
			app.Do("tap CanvasController showCameraWarning");
			Assert.Equal(new[] { "CameraWarningWindow" }, windows.Where(app.Active));
			app.Do("tap CanvasController showLocationWarning");
			Assert.Equal(new[] { "LocationWarningWindow" }, windows.Where(app.Active));
			Assert.True(app.Active("WarningParent"));
		}

		/// <summary>
		/// Popovers slide in from y 2800 over the menu and close back to it. Password update and
		/// password reset go to the test server.
		/// </summary>
		[Fact]
		public void Popovers_list_my_tattoos_show_the_account_password_panels_and_terms_and_close_back_to_the_menu()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			app.LogIn("ann@example.com", "secret1");
			// The wait lasts until the AR origin holds as many markers as the engine has active.
			app.Until(() => TattooEngine.theTattooEngine.getActiveMarkers().Count > 0
				&& app.Find("AROrigin").GetComponent<AROrigin>().numberOfMarkers == TattooEngine.theTattooEngine.getActiveMarkers().Count, "markers");
			app.Do("tap CanvasController Action_HideOrShowMenu");
			app.Until(() => X("MenuGuiParent", app) == 0f, "menu in");

			// The list is opened twice to check that reopening rebuilds it correctly.
			for (int open = 1; open <= 2; open++)
			{
				app.Do("tap PopoverCanvasController Action_StartShowingPopoverMyTattoos");
				app.Until(() => app.Active("PopoverGUICloseButton"), "my tattoos shown");
				Assert.False(app.Active("MenuGUIMain"));
				// The show output is split at each ", child text " entry, and the first quoted
				// string of each piece is the row's text. Rows are compared with marker names
				// sorted, so their order does not matter.
				string[] rows = app.Do("show PopoverGUIMyTattoos_ScrollViewContent").Split(", child text ").Skip(1).Select(t => t.Split('"')[1]).ToArray();
				Assert.Equal(TattooEngine.theTattooEngine.getActiveMarkers().Select(m => m.name).OrderBy(n => n), rows.OrderBy(n => n));
				Assert.NotEmpty(rows);
				CloseAndBackToMenu(app);
			}

			app.Do("tap PopoverCanvasController Action_StartShowingPopoverAccount");
			app.Until(() => app.Active("PopoverGUIAccount") && app.Active("PopoverGUICloseButton"), "account shown");
			Assert.Equal("ann@example.com", app.Get<InputField>("PopoverGUIAccount_Email").text);
			Assert.Equal("Ann", app.Get<InputField>("PopoverGUIAccount_FirstName").text);
			Assert.Equal("Lee", app.Get<InputField>("PopoverGUIAccount_LastName").text);
			// terms over the account close back to the account, which keeps its close button
			app.Do("tap PopoverCanvasController Action_StartShowingBrowserTerms");
			app.Until(() => Y("PopoverGUIParent", app) == 0f && app.Active("PopoverGUIBrowser_Terms"), "terms over the account");
			app.Do("tap PopoverCanvasController Action_StartHidingPopover");
			Assert.True(app.Active("PopoverGUIAccount") && app.Active("PopoverGUICloseButton") && !app.Active("PopoverGUIBrowser_Terms"));
			CloseAndBackToMenu(app);

			app.Do("tap PopoverCanvasController Action_StartShowingBrowserTerms");
			app.Until(() => Y("PopoverGUIParent", app) == 0f, "terms shown");
			Assert.True(app.Active("PopoverGUIBrowser_Terms"));
			for (int page = 1; page <= 4; page++)
			{
				app.Do("tap PopoverCanvasController PopoverBrowserShowTermsPage" + page);
				Assert.Equal(new[] { "PopoverBrowserTermsPage" + page }, Enumerable.Range(1, 4).Select(n => "PopoverBrowserTermsPage" + n).Where(app.Active));
			}
			app.Do("tap PopoverCanvasController Action_StartHidingPopover");
			Assert.False(app.Active("PopoverGUIBrowser_Terms") || app.Active("PopoverGUICloseButton"));

			app.Do("tap PopoverCanvasController Action_StartShowingBrowserPrivacy");
			app.Until(() => Y("PopoverGUIParent", app) == 0f, "privacy shown");
			for (int page = 1; page <= 3; page++)
			{
				app.Do("tap PopoverCanvasController PopoverBrowserShowPrivacyPage" + page);
				Assert.Equal(new[] { "PopoverBrowserPrivacyPage" + page }, Enumerable.Range(1, 3).Select(n => "PopoverBrowserPrivacyPage" + n).Where(app.Active));
			}
			app.Do("tap PopoverCanvasController Action_StartHidingPopover");
			Assert.False(app.Active("PopoverGUIBrowser_Privacy"));

			app.Do("tap PopoverCanvasController Action_StartShowingBrowserPurchaseTerms");
			app.Until(() => Y("PopoverGUIParent", app) == 0f, "purchase terms shown");
			Assert.True(app.Active("PopoverGUIBrowser_PurchaseTerms") && app.Active("PopoverBrowserPurchaseTermsPage1"));
			app.Do("tap PopoverCanvasController Action_StartHidingPopover");
			Assert.False(app.Active("PopoverGUIBrowser_PurchaseTerms"));

			app.Do("tap PopoverCanvasController Action_StartShowingPopoverAccount");
			app.Until(() => app.Active("PopoverGUIAccount") && app.Active("PopoverGUICloseButton"), "account shown again");
			app.Do("tap PopoverCanvasController Action_ShowPasswordUpdate");
			Assert.True(app.Active("PopoverGUIPassword") && !app.Active("PopoverGUIAccount"));
			app.Do("type PopoverGUIPassword_OldPassword secret1");
			app.Do("type PopoverGUIPassword_NewPassword secret2");
			app.Do("type PopoverGUIPassword_ConfirmPassword secret2");
			app.WaitForPhoneIdle();
			app.Do("tap PopoverCanvasController Action_PasswordUpdate");
			app.Until(() => app.Text("FadingMessageText") == "PASSWORD UPDATED" && !app.Active("PopoverGUIParent") && !app.Active("MenuGuiParent"), "password updated");
			// Server state is read under its SyncRoot lock. The stored password is the MD5 hex of
			// the new one.
			lock (app.Server.SyncRoot)
				Assert.Equal(ApiServer.Server.Md5Hex("secret2"), app.Server.Users.Single().PasswordMd5);

			app.Do("tap PopoverCanvasController Action_StartShowingPopoverPasswordReset");
			app.Until(() => app.Active("PopoverGUIPasswordReset") && Y("PopoverGUIParent", app) == 0f, "password reset shown");
			app.Do("type PopoverGUIPasswordReset_EmailTextfield ann@example.com");
			app.WaitForPhoneIdle();
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			app.Until(() => !app.Active("PopoverGUIParent") && app.Text("GeneralWarningWindow_Text").StartsWith("An email has been sent"), "reset sent");
			lock (app.Server.SyncRoot)
				Assert.Equal("ann@example.com", app.Server.PasswordResets.Single().Email);
		}

		[Fact]
		public void Tutorial_shows_on_first_start_turns_pages_by_mouse_and_touch_and_help_shows_the_version()
		{
			using AppScene app = new AppScene();
			// Dragging from 800 to 300 moves forward one page, and dragging from 300 to 800 moves
			// back. Mouse and touch are used in turn, so both input paths are covered.
			app.Until(() => Showing(app, 1), "tutorial page 1");
			Swipe(app, "mouse", 800, 300);
			app.Until(() => Showing(app, 2), "page 2");
			Swipe(app, "touch", 800, 300);
			app.Until(() => Showing(app, 3), "page 3");
			Swipe(app, "mouse", 800, 300);
			app.Until(() => Showing(app, 4), "page 4");
			Swipe(app, "touch", 300, 800);
			app.Until(() => Showing(app, 3), "back to page 3");
			Swipe(app, "mouse", 300, 800);
			app.Until(() => Showing(app, 2), "back to page 2");
			Swipe(app, "touch", 300, 800);
			app.Until(() => Showing(app, 1), "back to page 1");

			app.Do("tap TutorialCanvasController TutorialStartHiding");
			app.Until(() => !app.Active("TutorialParent") && app.Active("ArguiParent"), "tutorial hidden");
			// After a restart, the tutorial stays closed because it was dismissed in the first
			// run.
			app.Restart();
			app.Do("wait 0.5");
			Assert.False(app.Active("TutorialParent"));
			Assert.True(app.Active("ArguiParent"));

			app.Do("tap TutorialCanvasController Action_StartShowingHelp");
			Assert.True(app.Active("HelpParent"));
			Assert.Equal("App Version: 1.32", app.Text("HelpParent_AppVersionText"));
			app.Do("tap TutorialCanvasController Action_StartHidingHelp");
			app.Until(() => !app.Active("HelpParent") && app.Active("ArguiParent"), "help hidden");
		}

		[Fact]
		public void Tattoo_creation_wizard_reveals_page_1_goes_forward_to_page_5_and_back_and_hides()
		{
			using AppScene app = new AppScene();
			app.Do("tap TattooCreationWizardController StartShowingPage1");
			app.Until(() => WizardPage(app) == 1 && app.Active("TattooCreationWizardCloseButton"), "wizard page 1");
			// Page numbers come from the loop variable. WizardPage reports a page only once it is
			// the single active page and is centred.
			for (int page = 2; page <= 5; page++)
			{
				app.Do("tap TattooCreationWizardController GoForwardToPage" + page);
				app.Until(() => WizardPage(app) == page, "wizard page " + page);
			}
			for (int page = 4; page >= 1; page--)
			{
				app.Do("tap TattooCreationWizardController GoBackToPage" + page);
				app.Until(() => WizardPage(app) == page, "back to wizard page " + page);
			}
			app.Do("tap TattooCreationWizardController StartHidingTCW");
			// Hiding slides the wizard parent down to y 2800 and removes its close button.
			app.Until(() => Y("TattooCreationWizardParent", app) == 2800f && !app.Active("TattooCreationWizardCloseButton"), "wizard hidden");
		}

		[Fact]
		public void AR_buttons_toggle_the_torch_switch_cameras_open_the_camera_dialog_and_show_messages()
		{
			// The camera list is static, so it is saved here and restored in the finally block for
			// later tests.
			WebCamDevice[] devices = WebCamTexture.devices;
			try
			{
				using AppScene app = new AppScene();
				app.Do("tap GuiButtonController Action_TorchToggle");
				Assert.True(ARController.theController.isCameraFlashOn());
				// The front camera turns the flash off and hides the flash button. Switching back
				// to the rear camera shows it again.
				app.Do("tap GuiButtonController Action_CameraSelect");
				Assert.True(ARController.theController.isCameraFrontFacing());
				Assert.False(ARController.theController.isCameraFlashOn());
				Assert.False(app.Active("ArguiFlashButton"));
				Assert.True(app.Active("ArguiSwitchCameraButton"));
				app.Do("tap GuiButtonController Action_CameraSelect");
				Assert.True(app.Active("ArguiFlashButton"));
				app.Do("tap GuiButtonController Action_TorchToggle");
				app.Do("tap GuiButtonController Action_TorchToggle");
				Assert.False(ARController.theController.isCameraFlashOn());
				app.Do("tap GuiButtonController Action_ShowCameraDialog");
				Assert.Contains("ARController: camera dialog opened", app.Log);
				app.Do("tap GuiButtonController showFadingMessage Hold still");
				Assert.StartsWith("FadingMessageText: active, text \"Hold still\",", app.Do("show FadingMessageText"));
				// a message shown while the last one fades starts opaque again
				app.Do("wait 1.5");
				app.Do("tap GuiButtonController showFadingMessage Hold on");
				// After the earlier message has been fading for 1.5 s, a new message starts with
				// alpha near 1.
				Assert.InRange(app.Get<Text>("FadingMessageText").color.a, 0.9f, 1f);
				app.Do("tap GuiButtonController hideFadingMessage");
				Assert.False(app.Active("FadingMessageText"));

				// With only one camera, the switch-camera button is hidden after restart.
				WebCamTexture.devices = new[] { new WebCamDevice("Back Camera", false) };
				app.Restart();
				app.Do("tap GuiButtonController Action_CameraSelect");
				Assert.False(app.Active("ArguiSwitchCameraButton"));
			}
			finally
			{
				WebCamTexture.devices = devices;
			}
		}

		[Fact]
		public void General_warning_shows_update_mandatory_and_OK_button_sets_dismisses_and_goes_to_the_store()
		{
			using AppScene app = new AppScene();
			MessageCanvasController dialog = MessageCanvasController.theMessageController;
			// Update without mandatory shows an update button and a dismiss button that can be
			// tapped. Dismissing clears the text.
			dialog.showGeneralWarning("New version", true, false);
			Assert.Equal("New version", app.Text("GeneralWarningWindow_Text"));
			Assert.Equal("update dismiss(interactable)", Buttons(app));
			app.Do("tap MessageCanvasController Action_GoToAppStore");
			Assert.Contains("Application.OpenURL: ", app.Log);
			Assert.Contains("/store/apps/details?id=", app.Log);
			app.Do("tap MessageCanvasController Action_Dismiss");
			Assert.False(app.Active("GeneralWarningWindow"));
			Assert.Equal("", app.Text("GeneralWarningWindow_Text"));

			// mandatory wins over update; a plain warning has OK only
			dialog.showGeneralWarning("Update required", true, true);
			// When the warning is mandatory, the dismiss button stays visible but cannot be
			// tapped.
			Assert.Equal("update dismiss", Buttons(app));
			dialog.showGeneralWarning("Note");
			Assert.Equal("ok", Buttons(app));
		}

		[Fact]
		public void Web_view_opens_each_page_pausing_tracking_handles_page_messages_and_builds_the_portal_page()
		{
			using AppScene app = ArView();
			UniWebView view = WebViewController.theWebViewController.webViewGameObject.GetComponent<UniWebView>();
			// Every site page is opened with the inapp=true query.
			string page(string name) => Globals.HtmlBaseAddress + "/" + name + "?inapp=true";
			// The dashboard is loaded at start but kept hidden.
			app.Until(() => view.Url == page("mobile-dashboard"), "dashboard loaded hidden");
			Assert.False(view.IsShowing);

			(string handler, string name)[] pages = {
				("Action_OpenHome", "mobile-dashboard"), ("Action_OpenFAQ", "faq"), ("Action_OpenSupport", "support"),
				("Action_OpenArtistDirectory", "artist-directory"), ("Action_OpenNewTattoo", "new-soundwave"),
				("Action_OpenMyTattoos", "my-tattoos"), ("Action_OpenAccount", "account-settings"),
				("Action_OpenTerms", "terms-and-conditions"), ("Action_OpenPrivacy", "privacy-policy"),
				("Action_OpenPurchaseTerms", "soundwave-terms") };
			foreach (var (handler, name) in pages)
			{
				app.Do("tap WebViewController " + handler);
				Assert.Equal(page(name), view.Url);
				// Every page except Home pauses tracking and stays hidden until it has loaded. It
				// then shows without the busy signal, and tracking resumes.
				if (handler != "Action_OpenHome")
					Assert.True(TattooEngine.theTattooEngine.isPaused() && !view.IsShowing, handler + " pauses until loaded");
				app.Until(() => view.IsShowing && !TattooEngine.theTattooEngine.isPaused() && !app.Active("HexagonBusySignal"), name + " shown");
				// Page messages use the uniwebview scheme. The close message hides the view.
				app.Do("page uniwebview://close");
				Assert.False(view.IsShowing);
			}

			app.Do("tap WebViewController Action_OpenFAQ");
			app.Until(() => view.IsShowing, "faq shown");
			// The goto message decodes its url parameter, hides the view and opens the address
			// outside the app.
			app.Do("page uniwebview://goto?url=http%3A%2F%2F127.0.0.1%2Fnews");
			Assert.False(view.IsShowing);
			Assert.Contains("Application.OpenURL: http://127.0.0.1/news", app.Log);

			// The portal template is fetched from the server and filled into feature.html under
			// persistentDataPath. With no items, it shows the default video image, and every
			// placeholder except REPLACELINK has been replaced.
			string feature = Path.Combine(Application.persistentDataPath, "feature.html");
			app.Do("tap WebViewController Action_OpenRSSPortal");
			app.Until(() => view.Url == "file://" + feature && view.IsShowing && !app.Active("HexagonBusySignal"), "portal shown");
			Assert.Contains("GET /home.html -> 200", app.Log);
			string html = File.ReadAllText(feature);
			Assert.Contains("No Featured Items", html);
			Assert.Contains("<img src=\"" + Globals.HtmlBaseAddress + "/images/app-video-default", html);
			Assert.DoesNotContain("<!--REPLACE", html.Replace("<!--REPLACELINK-->", ""));

			// One item is added through the rss command and one directly. Reload shows the current
			// item, forward goes to the second item, whose video becomes an iframe, and back
			// returns to the first item, shown as an image with title, text and link.
			app.Do("rss First|A new wave|http://127.0.0.1/1.jpg|http://127.0.0.1/first");
			WebViewController.theWebViewController.RSSContentAddItem(new RSSContentItem { Title = "Second", Video = "http://127.0.0.1/2.mp4" });
			app.Do("page uniwebview://reload");
			app.Until(() => File.ReadAllText(feature).Contains("First"), "reload shows the current item");
			app.Do("page uniwebview://forward");
			app.Until(() => File.ReadAllText(feature).Contains("<iframe src=\"http://127.0.0.1/2.mp4\"></iframe>"), "forward");
			app.Do("page uniwebview://back");
			app.Until(() => File.ReadAllText(feature).Contains("<img src=\"http://127.0.0.1/1.jpg\" />"), "back");
			html = File.ReadAllText(feature);
			Assert.Contains("<h1>First</h1>", html);
			Assert.Contains("A new wave", html);
			Assert.Contains("<a href='http://127.0.0.1/first'>", html);
			// The template was fetched only once; later renderings reuse it.
			Assert.Equal(1, app.Count("GET /home.html"));
			app.Do("page uniwebview://close");
			app.Do("tap WebViewController Action_OpenFAQ");
			Assert.Equal(page("faq"), view.Url);
			app.Until(() => view.IsShowing, "faq shown again");
		}

		/// <summary>
		/// The slider's pos follows playback time as a fraction between the audio anchors. Invert
		/// flips it, and turning the object off and on restarts playback after a delay.
		/// </summary>
		[Fact]
		public void Waveform_bar_follows_the_audio_between_the_anchors_and_restarts_after_a_disable()
		{
			using AppScene app = new AppScene();
			wfAudioPlayback preview = app.Get<wfAudioPlayback>("WaveformPreview");
			wfHighlightPos bar = app.Get<wfHighlightPos>("WaveformSlider");
			AudioSource audio = preview.GetComponent<AudioSource>();
			app.Do("tap WaveformPreview startPlayback");
			Assert.True(bar.visible && app.Get<MeshRenderer>("WaveformSlider").enabled);
			Assert.Equal(0f, bar.pos);
			string start = app.Do("show WaveformSlider");
			app.Until(() => audio.time > audio.clip.length / 2, "half way");
			EngineHost.Frame();
			Assert.NotEqual(start, app.Do("show WaveformSlider"));
			// The bar may lag by up to one frame, so pos may trail time/length by 0.05 and lead it
			// by at most 0.01.
			Assert.InRange(bar.pos, audio.time / audio.clip.length - 0.05f, audio.time / audio.clip.length + 0.01f);
			app.Do("tap WaveformPreview stopPlayback");
			Assert.False(bar.visible || app.Get<MeshRenderer>("WaveformSlider").enabled);

			// With invert set and anchors at a quarter and a half of the clip, a 4 s clip has
			// anchors at 1 s and 2 s. Pos is 1 at start and stays 1 before 1 s. Past 2.4 s, which
			// is beyond the end anchor, pos is 0 while the audio keeps playing.
			preview.invert = true;
			preview.audioAnchorStart = audio.clip.length / 4;
			preview.audioAnchorEnd = audio.clip.length / 2;
			app.Do("tap WaveformPreview startPlayback");
			Assert.Equal(1f, bar.pos);
			EngineHost.Frame();
			Assert.Equal(1f, bar.pos);
			app.Until(() => audio.time > audio.clip.length * 0.6f, "past the end anchor");
			EngineHost.Frame();
			Assert.True(audio.isPlaying);
			Assert.Equal(0f, bar.pos);

			preview.gameObject.SetActive(false);
			Assert.False(bar.visible || audio.isPlaying);
			// Re-enabling keeps the bar hidden for at least 0.3 s before playback starts again,
			// with pos back at 1.
			float enabledAt = Time.realtimeSinceStartup;
			preview.gameObject.SetActive(true);
			Assert.False(bar.visible);
			app.Until(() => bar.visible, "restarted");
			Assert.True(Time.realtimeSinceStartup - enabledAt >= 0.3f);
			Assert.True(audio.isPlaying);
			Assert.Equal(1f, bar.pos);
		}

		[Fact]
		public void Purchase_code_is_shown_and_the_plain_web_view_shows_at_start()
		{
			using AppScene app = new AppScene();
			app.Do("tap MyTattooObjectScript setPurchaseCode ABC-123");
			Assert.Equal("ABC-123", app.Text("purchaseCodeText"));
			Assert.True(app.Get<UniWebView>("webView").IsShowing);
		}

		[Fact]
		public void Password_panels_reject_a_wrong_old_password_a_short_or_unconfirmed_new_one_and_a_bad_reset_email()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			app.WaitForPhoneIdle();
			app.LogIn("ann@example.com", "secret1");
			app.Do("tap PopoverCanvasController Action_ShowPasswordUpdate");
			// Each case shows its own error. The old password is checked first, then a length of
			// at least 5, then that the two new entries match. The stored password never changes.
			foreach (var (old, fresh, confirm, error) in new[] {
				("secret2", "secret3", "secret3", "Incorrect Password"),
				("secret1", "abcd", "abcd", "Invalid Password. Must be at least 5 characters long."),
				("secret1", "secret3", "secret4", "Password and Confirmation don't match.") })
			{
				app.Do("type PopoverGUIPassword_OldPassword " + old);
				app.Do("type PopoverGUIPassword_NewPassword " + fresh);
				app.Do("type PopoverGUIPassword_ConfirmPassword " + confirm);
				app.Do("tap PopoverCanvasController Action_PasswordUpdate");
				Assert.StartsWith("PopoverGUIPassword_Error: active, text \"" + error + "\",", app.Do("show PopoverGUIPassword_Error"));
			}
			Assert.True(LoginEngine.theLoginEngine.checkPassword("secret1"));

			app.Do("tap PopoverCanvasController Action_StartShowingPopoverPasswordReset");
			app.Until(() => Y("PopoverGUIParent", app) == 0f, "password reset shown");
			// An address without "@" is rejected before any request is sent, and the reset panel
			// stays in view.
			app.Do("type PopoverGUIPasswordReset_EmailTextfield ann.example.com");
			app.Do("tap PopoverCanvasController Action_PasswordReset");
			Assert.StartsWith("PopoverGUIPasswordReset_Error: active, text \"Invalid Email Address\",", app.Do("show PopoverGUIPasswordReset_Error"));
			app.Do("wait 0.5");
			Assert.True(app.Active("PopoverGUIPasswordReset") && Y("PopoverGUIParent", app) == 0f);
			Assert.DoesNotContain("POST /users/1", app.Log);
			Assert.DoesNotContain("POST /password_resets", app.Log);
		}

		[Fact]
		public void Tutorial_pages_follow_the_finger_and_keep_their_page_on_a_short_drag_or_past_the_first_or_last_page()
		{
			using AppScene app = new AppScene();
			app.Until(() => Showing(app, 1), "tutorial page 1");
			// A page follows the finger's net movement, and the next page sits 1080 to its right.
			// A 300 px drag puts them at -300 and 780. Dragging back to 790 leaves a net -10, so
			// they sit at -10 and 1070, and page 1 stays the current page.
			app.Do("touch began 800 900");
			app.Do("touch moved 500 900");
			// the finger stays down between the moves
			app.Do("wait 0.1");
			Assert.Equal((-300f, 780f), (X("TutorialPage1", app), X("TutorialPage2", app)));
			app.Do("touch moved 790 900");
			app.Do("touch ended 790 900");
			app.Do("wait 0.5");
			Assert.Equal((-10f, 1070f), (X("TutorialPage1", app), X("TutorialPage2", app)));
			// Swiping back from page 1, or forward from page 4, keeps the same page.
			Swipe(app, "touch", 300, 800);
			app.Until(() => Showing(app, 1), "still page 1");
			for (int page = 2; page <= 4; page++)
			{
				app.Do("tap TutorialCanvasController TutorialShowPage" + page);
				app.Until(() => Showing(app, page), "page " + page);
			}
			Swipe(app, "mouse", 800, 300);
			app.Until(() => Showing(app, 4), "still page 4");
		}

		[Fact]
		public void Portal_page_that_cannot_be_fetched_says_so_resumes_tracking_and_is_fetched_again_next_time()
		{
			using AppScene app = ArView();
			UniWebView view = WebViewController.theWebViewController.webViewGameObject.GetComponent<UniWebView>();
			// Binding to port 0 gets a free port, which is released at once, so the portal request
			// to it finds nothing listening.
			System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			closed.Start();
			int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			WebViewController.theWebViewController.htmlFullPathPortal = "http://127.0.0.1:" + port + "/home.html";
			app.Do("tap WebViewController Action_OpenRSSPortal");
			// The failure shows "Failed to Load", hides the busy signal and resumes tracking,
			// without showing the view.
			app.Until(() => app.Text("FadingMessageText") == "Failed to Load", "failure message");
			Assert.False(view.IsShowing || app.Active("HexagonBusySignal"));
			Assert.False(TattooEngine.theTattooEngine.isPaused());

			// With the server address put back, the portal is fetched again instead of reusing the
			// failure.
			WebViewController.theWebViewController.htmlFullPathPortal = app.Server.BaseUrl + "/home.html";
			app.Do("tap WebViewController Action_OpenRSSPortal");
			app.Until(() => view.IsShowing && view.Url.EndsWith("/feature.html"), "portal shown");
		}

		// The app on its AR view with the markers loaded (the tutorial closed).
		static AppScene ArView()
		{
			// The app is ready once the markers are loaded, the tutorial is closed and tracking is
			// no longer paused.
			AppScene app = new AppScene();
			app.WaitForMarkers(1);
			app.Do("tap TutorialCanvasController TutorialStartHiding");
			app.Until(() => !app.Active("TutorialParent") && !TattooEngine.theTattooEngine.isPaused(), "AR view");
			return app;
		}

		static void CloseAndBackToMenu(AppScene app)
		{
			// The menu is active again at once, but the popover parent turns inactive only after
			// sliding back to y 2800.
			app.Do("tap PopoverCanvasController Action_StartHidingPopover");
			Assert.True(app.Active("MenuGUIMain"));
			app.Until(() => !app.Active("PopoverGUIParent") && Y("PopoverGUIParent", app) == 2800f, "popover hidden");
		}

		static void Swipe(AppScene app, string device, int from, int to)
		{
			// Each swipe is a press, a move and a release at height 900. One frame runs after each
			// step so the input is read.
			string[] steps = device == "mouse"
				? new[] { $"mouse {from} 900 down", $"mouse {to} 900", $"mouse {to} 900 up" }
				: new[] { $"touch began {from} 900", $"touch moved {to} 900", $"touch ended {to} 900" };
			foreach (string step in steps)
			{
				app.Do(step);
				EngineHost.Frame();
			}
		}

		// A tutorial page is showing: it alone is active, centred, with its background.
		static bool Showing(AppScene app, int page)
		{
			// Even pages use Tutorial_Background1 and odd pages use Tutorial_Background2.
			return Enumerable.Range(1, 4).All(n => app.Active("TutorialPage" + n) == (n == page))
				&& X("TutorialPage" + page, app) == 0f
				&& app.Active("Tutorial_Background1") == (page % 2 == 0)
				&& app.Active("Tutorial_Background2") == (page % 2 == 1);
		}

		static int WizardPage(AppScene app)
		{
			int[] active = Enumerable.Range(1, 5).Where(n => app.Active("TattooCreationWizard_Page" + n)).ToArray();
			// Returns 0 while no page, or more than one page, is active, or while the active page
			// is still sliding to x 0.
			return active.Length == 1 && X("TattooCreationWizard_Page" + active[0], app) == 0f ? active[0] : 0;
		}

		static string Buttons(AppScene app)
		{
			// Button names are added in a fixed order (update, ok, dismiss), and "(interactable)"
			// is added only to a dismiss button that can be tapped.
			string set = "";
			if (app.Active("GeneralWarningWindow_UpdateButton")) set += " update";
			if (app.Active("GeneralWarningWindow_OKButton")) set += " ok";
			if (app.Active("GeneralWarningWindow_DismissButton"))
				set += " dismiss" + (app.Get<Button>("GeneralWarningWindow_DismissButton").interactable ? "(interactable)" : "");
			return set.Trim();
		}

		static float X(string name, AppScene app) => app.Find(name).transform.localPosition.x;

		static float Y(string name, AppScene app) => app.Find(name).transform.localPosition.y;
	}
}
