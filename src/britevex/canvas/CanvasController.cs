/*
 * Drives the app's main screen-space UI: a slide-in menu panel and a slide-in login/registration
 * panel, the warning windows, the busy indicators and a debug overlay. Button handlers such as
 * Action_HideOrShowMenu only set canvasWindowState. Update then moves the panels through
 * transitionMenuAnimation each frame until they reach their end position, and settles the state
 * there. Opening a panel pauses tracking on TattooEngine, and closing it resumes tracking.
 * Pressing Home, Escape or Menu at any time collapses everything back to CANVAS_WINDOW_NONE
 * through finishShowingWindows. Login and registration input is checked locally and then passed to
 * LoginEngine.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using britevex;
using britevex.types;

namespace britevex.canvas
{
public class CanvasController : MonoBehaviour
{
	//	RefToken
	public static CanvasController theCanvasController = null;

	//	Macros
	public enum CANVAS_WINDOW_STATES {
		/// <summary>
		/// Panels cycle through SHOWING_* to *_IS_SHOWN, then HIDING_* back to NONE.
		/// transitionMenuAnimation only acts on the SHOWING and HIDING states.
		/// </summary>
		CANVAS_WINDOW_NONE,
		CANVAS_WINDOW_SHOWING_MENU,
		CANVAS_WINDOW_SHOWING_LOGIN,
		CANVAS_WINDOW_HIDING_MENU,
		CANVAS_WINDOW_HIDING_LOGIN,
		CANVAS_WINDOW_LOGIN_IS_SHOWN,
		CANVAS_WINDOW_REGISTRATION_IS_SHOWN,
		CANVAS_WINDOW_MENU_IS_SHOWN
	};
	/// <summary>
	/// At the 10500-units-per-second slide rate used below, a panel covers the 2100-unit offscreen
	/// distance in 0.2 s, which equals this value.
	/// </summary>
	private const float kMenuSlideSpeed		= 0.2f;
	/// <summary>
	/// Time for the menu button to turn the full 90 degrees: 90 / 0.4 gives 225 degrees per second,
	/// about 3.75 degrees per frame at 60 fps.
	/// </summary>
	private const float kMenuRotationSpeed	= 0.4f;
	private const float kMenuRotationFull 	= 90.0f;
	private const float kMenuRotationZero 	= 0.0f;
	private const float kMenuSlideZero		= 0.0f;

	//	Interface connections
	public GameObject			MenuButton;
	public GameObject			ARToolkitCamera;
	public AROrigin				ARToolkitMarkerRoot;

	//	Debug Info
	public GameObject			DebugOverlay;
	public Text					DebugOverlay_Status;
	public Text					DebugOverlay_Tracked;
	public Text					DebugOverlay_Trackables;
	public Text					DebugOverlay_TrackableList;

	//	Other GUI
	public GameObject			HelpParent;

	public GameObject			WarningParent;
	public GameObject			CameraWarningWindow;
	public GameObject			LocationWarningWindow;
	public GameObject			InternetConnectionWindow;
	public GameObject			FatalErrorWindow;
	public GameObject			InternetConnectionBar;

	public GameObject			LoginGuiParent;
	public GameObject			MenuGuiParent;
	public GameObject			MenuGUIMain;
	public GameObject			RegisterGuiCanvas;
	public GameObject			LoginGuiCanvas;

	public Text					LoginErrorText;
	public Text					RegistrationErrorText;

	public GameObject			LoginEmailField;
	public GameObject			LoginPasswordField;
	public GameObject			LoginWelcomeText;
	public GameObject			RegisterFirstnameField;
	public GameObject			RegisterLastnameField;
	public GameObject			RegisterEmailField;
	public GameObject			RegisterPasswordField;
	public GameObject			RegisterConfirmField;

	public GameObject 			HexagonBusySignal;
	public GameObject			ThreeDotAnimationBusySignal;

	public Toggle 				RegisterAgreeToggle;

	//	Private data
	private CANVAS_WINDOW_STATES	canvasWindowState;
	/// <summary>
	/// Counts taps within one click window for DebugClickEvent. Because it is static, every
	/// instance shares it.
	/// </summary>
	private static int clickedCount = 0;
	/// <summary>
	/// Seconds elapsed in the current click window. It is reset to 0 whenever a window finishes.
	/// </summary>
	private float counttime = 0.0f;
	/// <summary>
	/// Panel deactivated by disappearCurrentMenu, held so reappearCurrentMenu can reactivate it.
	/// </summary>
	private GameObject PreviouslyHiddenMenu = null;
	/// <summary>
	/// Local x of a panel when it is fully out of view. Slides run between this value and 0.
	/// </summary>
	private const float OFFSCREENXPOSITION				= 2100.0f;
	/// <summary>
	/// Length in seconds of the tap-counting window used by DebugClickEvent.
	/// </summary>
	private float doubleClickTimeLimit = 1.2f;

	//	Lifecycle
	void Awake()
	{
		// Keeps a single static instance. A later duplicate removes only this component, not its
		// GameObject, with Destroy(this).
		if (theCanvasController != null) {
			if (theCanvasController != this) {
				Destroy(this);
			}
		} else {
			theCanvasController = this;
		}
	}

	// Use this for initialization
	void Start ()
	{
		// The hexagon spinner stays visible while the windows are reset and the popover and
		// tutorial controllers are set up, and is hidden again at the end of Start.
		showSpinningBusySignal();
		hideAllWindows();
		hideDebugOverlay();
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_NONE;
		PopoverCanvasController.thePopoverController.Setup();
		TutorialCanvasController.theTutorialCanvas.Setup();

		// First launch goes into the tutorial. Otherwise the AR buttons appear at once, and the
		// camera warning is raised if camera access is not authorized.
		if(!UserController.theUserController.hasSeenIntro())
		{
			TutorialCanvasController.theTutorialCanvas.Action_StartShowingTutorial(); //	This also causes the menus to appear
		}
		else
		{
			GuiButtonController.theGuiButtonController.showArgui();

			if(!NativeBridge.CheckForCameraAuthorization())
				showCameraWarning();
		}
		hideSpinningBusySignal();
	}

	// Update is called once per frame
	void Update()
	{
		// GetKey is true on every frame while a key is held, so holding one of these keys runs
		// finishShowingWindows on each of those frames.
		if (
			(Input.GetKey(KeyCode.Home))	||
			(Input.GetKey(KeyCode.Escape))	||
			(Input.GetKey(KeyCode.Menu))		)
		{
			finishShowingWindows();
		}
		// Advances any panel slide, then refreshes the debug text, every frame.
		transitionMenuAnimation();
		UpdateDebugInfo();
	}

	/// <summary>
	/// Each frame, moves the active panel by deltaTime × 10500 on x and turns the menu button by
	/// deltaTime × 225 degrees on z. Both values are clamped to their end points. When the panel
	/// arrives, the state switches and the button angle is snapped exactly.
	/// </summary>
	private void transitionMenuAnimation()
	{
		switch(canvasWindowState)
		{
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_HIDING_MENU:
		{
			Vector3 rotation = MenuButton.transform.eulerAngles;
			// The button turns about z from 90 degrees (open) back to 0 at 225 degrees per second.
			rotation.z = Mathf.Max(rotation.z - Time.deltaTime * kMenuRotationFull/kMenuRotationSpeed, kMenuRotationZero);

			Vector3 position = MenuGuiParent.transform.localPosition;
			// Sliding right toward 2100. At 60 fps each step is about 175 units, so roughly 12
			// frames.
			position.x = Mathf.Min(position.x + (Time.deltaTime * 10500f), OFFSCREENXPOSITION);
			MenuGuiParent.transform.localPosition = position;

			// Arrival ends the hide: the state returns to NONE, the three-dot indicator is cleared
			// and the AR buttons come back.
			if(position.x >= OFFSCREENXPOSITION)
			{
				canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_NONE;
				hideThreeDotBusySignal();
				GuiButtonController.theGuiButtonController.showArgui();
				rotation.z = kMenuRotationZero;
			}

			MenuButton.transform.eulerAngles = rotation;
			break;
		}
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_HIDING_LOGIN:
		{
			Vector3 rotation = MenuButton.transform.eulerAngles;
			rotation.z = Mathf.Max(rotation.z - Time.deltaTime * kMenuRotationFull/kMenuRotationSpeed, kMenuRotationZero);
			Vector3 position = LoginGuiParent.transform.localPosition;
			position.x = Mathf.Min(position.x + (Time.deltaTime * 10500f), OFFSCREENXPOSITION);
			LoginGuiParent.transform.localPosition = position;

			// Besides the menu cleanup, a finished login hide also wipes the typed fields and the
			// welcome and error texts.
			if(position.x >= OFFSCREENXPOSITION)
			{
				canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_NONE;
				clearLoginTextfields();
				hideThreeDotBusySignal();
				hideLoginText();
				GuiButtonController.theGuiButtonController.showArgui();
				rotation.z = kMenuRotationZero;
			}

			MenuButton.transform.eulerAngles = rotation;
			break;
		}
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_MENU:
		{
			Vector3 rotation = MenuButton.transform.eulerAngles;
			// Opening turns the button up to 90 degrees while the panel slides left toward 0.
			rotation.z = Mathf.Min(rotation.z + (Time.deltaTime * kMenuRotationFull/kMenuRotationSpeed), kMenuRotationFull);
			Vector3 position = MenuGuiParent.transform.localPosition;
			position.x = Mathf.Max(position.x - (Time.deltaTime * 10500), kMenuSlideZero);
			MenuGuiParent.transform.localPosition = position;

			// Once x reaches 0 the panel is in place and further Update calls leave it alone.
			if(position.x <= kMenuSlideZero)
			{
				canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_MENU_IS_SHOWN;
				rotation.z = kMenuRotationFull;
			}

			MenuButton.transform.eulerAngles = rotation;
			break;
		}
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_LOGIN:
		{
			Vector3 rotation = MenuButton.transform.eulerAngles;
			rotation.z = Mathf.Min(rotation.z + (Time.deltaTime * kMenuRotationFull/kMenuRotationSpeed), kMenuRotationFull);
			Vector3 position = LoginGuiParent.transform.localPosition;
			position.x = Mathf.Max(position.x - (Time.deltaTime * 10500), kMenuSlideZero);
			LoginGuiParent.transform.localPosition = position;

			if(position.x <= kMenuSlideZero)
			{
				canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_LOGIN_IS_SHOWN;
				rotation.z = kMenuRotationFull;
			}

			MenuButton.transform.eulerAngles = rotation;
			break;
		}
		default:
			break;
		}
	}

	//	Public Actions
	//		Primary Code Access
	public void buttonReloadTrackables()
	{
	}

	//	Internal Actions
	//		Show/Hide Warnings
	public void showInternetConnectionBar()
	{
		// The bar and window setters here only switch their own object on and do not call
		// hideWarnings, so several warnings can be visible together.
		WarningParent.SetActive(true);
		InternetConnectionBar.SetActive(true);
	}
	public void hideInternetConnectionBar()
	{
		InternetConnectionBar.SetActive(false);
	}
	public void showInternetConnectionWindow()
	{
		WarningParent.SetActive(true);
		InternetConnectionWindow.SetActive(true);
	}
	public void setFatalError()
	{
		WarningParent.SetActive(true);
		FatalErrorWindow.SetActive(true);
	}
	public void showSpinningBusySignal()
	{
		HexagonBusySignal.SetActive(true);
	}
	public void hideSpinningBusySignal()
	{
		HexagonBusySignal.SetActive(false);
	}
	/// <summary>
	/// Moves the dots to the given local y, so each form can place them under its own fields.
	/// </summary>
	public void showThreeDotBusySignal(float yposition = 0.0f)
	{
		ThreeDotAnimationBusySignal.transform.localPosition = new Vector3(0.0f, yposition, 0.0f);
		ThreeDotAnimationBusySignal.SetActive(true);
	}
	public void hideThreeDotBusySignal()
	{
		ThreeDotAnimationBusySignal.SetActive(false);
	}
	private void hideLoginText()
	{
		LoginWelcomeText.SetActive(false);
		RegistrationErrorText.gameObject.SetActive(false);
		LoginErrorText.gameObject.SetActive(false);
	}

	//		Menu Account Window
	public void Action_LoginUser()
	{
		// The indicator appears before validation. If validation fails, showLoginError hides it
		// again.
		showThreeDotBusySignal(-200.0f);
		string emailString = LoginEmailField.GetComponent<InputField>().text;
		string passwordString = LoginPasswordField.GetComponent<InputField>().text;
		// Only empty fields are rejected here. All other checks are left to LoginEngine.
		if(emailString.Length <= 0 || passwordString.Length <= 0)
		{
			showLoginError("Your Email or Password is Incorrect. Please try again.");
			return;
		}
		LoginEngine.theLoginEngine.startLoginProcess(emailString, passwordString);
	}

	public void Action_RegisterUser()
	{
		// The dots sit lower than for login (-375 vs -200) because the registration form is
		// taller.
		showThreeDotBusySignal(-375.0f);
		string email 		= RegisterEmailField.GetComponent<InputField>().text;
		string firstname 	= RegisterFirstnameField.GetComponent<InputField>().text;
		string lastname 	= RegisterLastnameField.GetComponent<InputField>().text;
		string password 	= RegisterPasswordField.GetComponent<InputField>().text;
		string confirm 		= RegisterConfirmField.GetComponent<InputField>().text;
		bool agreement		= registerGetAgreement();

		// Checks run in this order and stop at the first failure. For example, if both the
		// password and the confirmation are empty, they match, so the empty-field message is shown
		// instead of the mismatch message.
		if(!agreement)
		{
			showRegistrationError("You have to agree to the Terms & Conditions.");
			return;
		}
		if(password != confirm)
		{
			showRegistrationError("Passwords don't match. Please try again.");
			return;
		}
		if(email.Length <= 0 || password.Length <= 0)
		{
			showRegistrationError("Your Email or Password is Incorrect. Please try again.");
			return;
		}

		LoginEngine.theLoginEngine.startRegisterProcess(email, password, firstname, lastname);
	}

	//		Menu Bar Visiblity
	public void Action_HideOrShowMenu()
	{
		Debug.Log("smCanvas: Action_HideOrShowMenu");
		StartShowingOrHidingLoginWindow();
	}

	public void Action_HandleCenterScreenClicks()
	{
		// Each center tap starts a coroutine. Only the first tap of a window keeps running, and
		// the later taps just add to clickedCount.
		StartCoroutine(DebugClickEvent());
	}

	public static void TrySetAutoFocus()
	{
		ARController.theController.DoSetAutoFocus();
	}

	/// <summary>
	/// The first tap opens a window of doubleClickTimeLimit seconds. Taps that arrive while it is
	/// open only increment the count and exit. If the count passes 5 (six taps within 1.2 s), the
	/// debug overlay toggles at once. If the window ends on exactly one tap, autofocus is
	/// requested, and counts of 2 to 5 do nothing.
	/// </summary>
	IEnumerator DebugClickEvent()
	{
		if(clickedCount == 0 && counttime < doubleClickTimeLimit)
			clickedCount = 1;
		else
		{
			clickedCount++;
			yield break;
		}

		// The wait to the end of the frame keeps this first tap from being judged in the same
		// frame it arrived.
		yield return new WaitForEndOfFrame();

		while(counttime < doubleClickTimeLimit)
		{
			if (clickedCount > 5)
			{
				showOrHideDebugOverlay();
				counttime = 0.0f;
				clickedCount = 0;
				yield break;
			}
			counttime += Time.deltaTime;
			yield return null;
		}

		if (clickedCount == 1)
		{
			CanvasController.TrySetAutoFocus();
		}

		counttime = 0.0f;
		clickedCount = 0;
	}

	public void Action_ShowOrHideTattooCreationWindow()
	{
		// Toggles capture mode using the shared Globals flag as the current state.
		if(Globals.captureModeIsOn)
			CaptureModeEnd();
		else
			CaptureModeStart();
	}

	public void CaptureModeStart()
	{
		TattooEngine.theTattooEngine.StartCaptureMode();
		Globals.captureModeIsOn = true;
	}

	public void CaptureModeEnd()
	{
		TattooEngine.theTattooEngine.EndCaptureMode();
		Globals.captureModeIsOn = false;
	}

	private void StartShowingOrHidingLoginWindow()
	{
		Debug.Log("smCanvas: StartShowingOrHiding");
		// Acts as the menu button toggle. Any shown or showing panel starts hiding. From NONE, the
		// menu opens for a logged-in user and the login panel opens otherwise.
		switch(canvasWindowState)
		{
		// HIDING states fall to default, so taps during a hide animation are ignored.
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_LOGIN:
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_LOGIN_IS_SHOWN:
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_REGISTRATION_IS_SHOWN:
			Debug.Log("smCanvas: Start Hiding Lgin");
			StartHidingLoginWindow();
			TattooEngine.theTattooEngine.UnpauseTracking();
			break;

		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_MENU:
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_MENU_IS_SHOWN:
			Debug.Log("smCanvas: Start Hiding Menu");
			StartHidingMenuWindow();
			TattooEngine.theTattooEngine.UnpauseTracking();
			break;

		// Tracking is paused and the torch turned off before either panel starts sliding in.
		case CANVAS_WINDOW_STATES.CANVAS_WINDOW_NONE:
		{
			TattooEngine.theTattooEngine.PauseTracking();
			GuiButtonController.TurnTorchOff();
			if(LoginEngine.theLoginEngine.isLoggedIn)
			{
				Debug.Log("smCanvas: Start Showing Menu");
				StartShowingMenu();
			}
			else
			{
				Debug.Log("smCanvas: Start Showing Login");
				StartShowingLoginWindow();
			}
		}
			break;
		default:
			break;
		}
	}

	/// <summary>
	/// Stores the first active panel, checked in the order main menu, login, register, and then
	/// deactivates it.
	/// </summary>
	public void disappearCurrentMenu()
	{
		if(MenuGUIMain.activeSelf)
			PreviouslyHiddenMenu = MenuGUIMain;
		else if(LoginGuiCanvas.activeSelf)
			PreviouslyHiddenMenu = LoginGuiCanvas;
		else if(RegisterGuiCanvas.activeSelf)
			PreviouslyHiddenMenu = RegisterGuiCanvas;

		if(PreviouslyHiddenMenu != null)
			PreviouslyHiddenMenu.SetActive(false);
	}

	/// <summary>
	/// Restores the stored panel and clears the field, so a second call does nothing.
	/// </summary>
	public void reappearCurrentMenu()
	{
		if(PreviouslyHiddenMenu != null)
		{
			PreviouslyHiddenMenu.SetActive(true);
			PreviouslyHiddenMenu = null;
		}
	}

	public void showOrHideDebugOverlay()
	{
		if(Globals.debugModeIsOn)
			hideDebugOverlay();
		else
			showDebugOverlay();

		// Reports the flag after the toggle, so the engine gets the new debug state.
		TattooEngine.theTattooEngine.setDebugMode(Globals.debugModeIsOn);
	}
	public void showDebugOverlay()
	{
		Globals.debugModeIsOn = true;
		DebugOverlay.SetActive(true);
	}
	public void hideDebugOverlay()
	{
		Globals.debugModeIsOn = false;
		DebugOverlay.SetActive(false);
	}

	public void UpdateDebugInfo()
	{
		if(Globals.debugModeIsOn)
		{
			// Outside debug mode only the status line is blanked, and the other debug texts keep
			// their last values.
			if(PluginFunctions.arwIsRunning())
			{
				if(TattooEngine.theTattooEngine.isPaused())
				{
					DebugOverlay_Status.text = "ArToolkit 5.3.2 Loaded - Paused";
				}
				else
				{
					DebugOverlay_Status.text = "ArToolkit 5.3.2 Loaded - Running";
				}

				string activeMarkerName = null;
				if(SMEventReceiver.isTracking())
				{
					activeMarkerName = SMEventReceiver.getActiveMarkerName();
					DebugOverlay_Tracked.text = "Tracking Object: "+activeMarkerName;
				}
				else
				{
					DebugOverlay_Tracked.text = "Not Currently Tracking";
				}

				int numMarkers = ARToolkitMarkerRoot.numberOfMarkers;
				List<MarkerToken> markerList = TattooEngine.theTattooEngine.getActiveMarkers();

				// Both counts are shown: the marker root's count, then the engine's list size in
				// brackets.
				if((numMarkers > 0) || markerList.Count > 0)
				{
					DebugOverlay_Trackables.text = "Markers Loaded: "+numMarkers+" ("+markerList.Count+") ";
					string debugText = string.Empty;
					// Each id is followed by ", ". For example, ids 3 and 7 give "3, 7, ".
					foreach(MarkerToken marker in markerList)
						debugText = debugText+marker.id+", ";

					DebugOverlay_TrackableList.text = debugText;
				}
				else
				{
					DebugOverlay_Trackables.text = "No Markers Loaded";
					DebugOverlay_TrackableList.text = string.Empty;
				}
			}
			else
			{
				DebugOverlay_Status.text = "AR Engine Not Running";
			}
		}
		else
		{
			DebugOverlay_Status.text = string.Empty;
		}
	}

	public void StartShowingMenu()
	{
		GuiButtonController.theGuiButtonController.hideFadingMessage();
		MenuGuiParent.SetActive(true);
		// Reading localPosition into a Vector2 drops z, and assigning it back sets z to 0. The
		// panel starts at x = 2100 so the SHOWING_MENU animation slides it in from there.
		Vector2 pos = MenuGuiParent.transform.localPosition;
		pos.x = OFFSCREENXPOSITION;
		MenuGuiParent.transform.localPosition = pos;
		ShowMenuWindowMain();
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_MENU;
	}

	public void StartShowingLoginWindow()
	{
		GuiButtonController.theGuiButtonController.hideFadingMessage();
		Vector2 pos				= LoginGuiParent.transform.localPosition;
		pos.x					= OFFSCREENXPOSITION;
		LoginGuiParent.transform.localPosition = pos;
		Action_ShowLoginWindow();
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_SHOWING_LOGIN;
	}

	public void StartHidingLoginWindow()
	{
		// Only the state changes here. The motion and cleanup happen in transitionMenuAnimation on
		// later frames.
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_HIDING_LOGIN;
	}

	public void StartHidingMenuWindow()
	{
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_HIDING_MENU;
	}

	/// <summary>
	/// Resets the login texts and spinner so nothing from the login panel shows over the menu.
	/// </summary>
	public void ShowMenuWindowMain()
	{
		GuiButtonController.theGuiButtonController.hideUtilityBar();
		hideSpinningBusySignal();
		hideLoginText();
		MenuGuiParent.SetActive(true);
		MenuGUIMain.SetActive(true);
		MenuButton.SetActive(true);
	}

	public void ShowMenuWindowArtistList()
	{
		Action_GotoURLArtistList();
	}

	public void Action_ShowLoginWindow()
	{
		GuiButtonController.theGuiButtonController.hideUtilityBar();
		LoginGuiParent.SetActive(true);
		// The login and registration canvases are switched opposite each other so only one form is
		// visible.
		RegisterGuiCanvas.SetActive(false);
		LoginGuiCanvas.SetActive(true);
		LoginEmailField.SetActive(true);
		LoginErrorText.gameObject.SetActive(false);
		LoginPasswordField.SetActive(true);
		LoginWelcomeText.SetActive(true);
	}

	public void Action_ShowRegistrationWindow()
	{
		GuiButtonController.theGuiButtonController.hideUtilityBar();
		LoginGuiParent.SetActive(true);
		RegisterGuiCanvas.SetActive(true);
		LoginGuiCanvas.SetActive(false);
		LoginEmailField.SetActive(true);
		LoginPasswordField.SetActive(true);
		LoginWelcomeText.SetActive(false);
		RegistrationErrorText.gameObject.SetActive(false);
	}

	//		Register Authorization
	public bool registerGetAgreement()
	{
		// Reads the terms toggle that Action_RegisterUser requires before any other check.
		return RegisterAgreeToggle.isOn;
	}

	//		Alter GUI State (called from various places)
	public void hideAllWindows()
	{
		// Returns the UI to a blank state, including the popover and tutorial windows. It leaves
		// canvasWindowState unchanged, which callers such as finishShowingWindows set themselves.
		hideSpinningBusySignal();
		hideThreeDotBusySignal();
		hideLoginText();
		hideWarnings();
		hideMenus();
		PopoverCanvasController.thePopoverController.hidePopovers();
		TutorialCanvasController.theTutorialCanvas.TutorialHideWindows();

		//	Check that these windows are all hidden
		LoginGuiCanvas.SetActive(false);
		// After this, both form canvases are off even if hideMenus or hideLoginText missed them.
		RegisterGuiCanvas.SetActive(false);

		// The animation code above treats a z angle of 0 as its resting "closed" value.
		MenuButton.transform.rotation = Quaternion.identity;
	}

	public void finishShowingWindows()
	{
		// hideAllWindows does not touch DebugOverlay, so the overlay is switched on again here
		// when debug mode is on.
		hideAllWindows();
		canvasWindowState = CANVAS_WINDOW_STATES.CANVAS_WINDOW_NONE;
		GuiButtonController.theGuiButtonController.showArgui();
		if(Globals.debugModeIsOn)
			DebugOverlay.SetActive(true);
		TattooEngine.theTattooEngine.UnpauseTracking();
	}

	public void hideMenus()
	{
		MenuGuiParent.SetActive(false);
		MenuGUIMain.SetActive(false);
		// Closing the menu also wipes any typed login or registration text.
		clearLoginTextfields();
	}
	public void showLoginError(string message)
	{
		LoginErrorText.text = message;
		LoginErrorText.gameObject.SetActive(true);
		LoginWelcomeText.SetActive(false);
		hideThreeDotBusySignal();
	}

	public void clearErrorMessages()
	{
		LoginErrorText.text 				= string.Empty;
		LoginErrorText.gameObject.SetActive(false);
		RegistrationErrorText.text 			= string.Empty;
		RegistrationErrorText.gameObject.SetActive(false);
		LoginWelcomeText.gameObject.SetActive(true);
	}

	public void clearLoginTextfields()
	{
		// Setting keyboardControl to 0 clears IMGUI keyboard focus before the field texts are
		// reset.
		GUIUtility.keyboardControl = 0;
		LoginErrorText.text = string.Empty;
		RegistrationErrorText.text = string.Empty;
		LoginEmailField.GetComponent<InputField>().text 	= string.Empty;
		LoginPasswordField.GetComponent<InputField>().text 	= string.Empty;
		RegisterLastnameField.GetComponent<InputField>().text 		= string.Empty;
		RegisterFirstnameField.GetComponent<InputField>().text 		= string.Empty;
		RegisterConfirmField.GetComponent<InputField>().text 	= string.Empty;
		RegisterEmailField.GetComponent<InputField>().text 		= string.Empty;
		RegisterPasswordField.GetComponent<InputField>().text 	= string.Empty;
	}

	public void showInternetWarning()
	{
		// Unlike the setters above, these methods clear the other warnings first, so exactly one
		// warning window shows. WarningParent stays active.
		hideWarnings();
		WarningParent.SetActive(true);
		InternetConnectionWindow.SetActive(true);

	}

	public void showCameraWarning()
	{
		hideWarnings();
		WarningParent.SetActive(true);
		CameraWarningWindow.SetActive(true);
	}

	public void showLocationWarning()
	{
		hideWarnings();
		WarningParent.SetActive(true);
		LocationWarningWindow.SetActive(true);
	}

	public void hideWarnings()
	{
		CameraWarningWindow.SetActive(false);
		LocationWarningWindow.SetActive(false);
		FatalErrorWindow.SetActive(false);
		InternetConnectionWindow.SetActive(false);
		InternetConnectionBar.SetActive(false);
	}
	public void showPopupOK(string message, Action<bool> callback)
	{
		MessageCanvasController.theMessageController.showGeneralWarning(message);
		// The callback runs immediately with true, right after the message is shown, without
		// waiting for any user response.
		callback(true);
	}

	public void transitionIntoLogin(string message)
	{
		StartShowingLoginWindow();
		// This must follow StartShowingLoginWindow, because Action_ShowLoginWindow inside it hides
		// LoginErrorText.
		showLoginError(message);
	}

	public void showRegistrationError(string message)
	{
		RegistrationErrorText.text = message;
		RegistrationErrorText.gameObject.SetActive(true);
		hideThreeDotBusySignal();
	}
	private void hideError()
	{
		LoginErrorText.gameObject.SetActive(false);
		LoginWelcomeText.SetActive(true);
	}
	private void hideAllText()
	{
		LoginErrorText.gameObject.SetActive(false);
		LoginWelcomeText.SetActive(false);
	}
	public void errorTextClick()
	{
	}

	//		Website Redirect
	public void Action_GotoURLForgotPass()
	{
		Action_GotoURL("https://www.pelviza.com/my-account/lost-password/");
	}
	public void Action_GotoURLMain()
	{
		Action_GotoURL("https://www.pelviza.com");
	}
	public void Action_GotoURLDemo()
	{
		Action_GotoURL("https://www.pelviza.com/demo");
	}
	public void Action_GotoURLShowTerms()
	{
		Action_GotoURL("https://www.pelviza.com/terms-and-conditions/");
	}
	public void Action_GotoURLPrivacy()
	{
		Action_GotoURL("https://www.pelviza.com/privacy-policy/");
	}
	public void Action_GotoURLArtistList()
	{
		Action_GotoURL("https://www.pelviza.com/artist-directory");
	}
	public void Action_GotoURLMyAccount()
	{
		if(LoginEngine.theLoginEngine.isLoggedIn)
			Action_GotoURL("https://www.pelviza.com/my-account/");
		else
			Action_GotoURL("https://www.pelviza.com/my-account/");
	}

	public void Action_GotoSupport()
	{
		Action_GotoURL("http://pelviza.com/support");
	}
	public void Action_GotoURLMyTattoos()
	{
		Action_GotoURL("https://www.pelviza.com");
	}
	public void Action_GotoURLBuyTattoo()
	{
		Action_GotoURL("https://www.pelviza.com/soundwave-tattoos/");
	}

	/// <summary>
	/// Hands the address to Application.OpenURL, which opens it outside the app. Every link button
	/// above goes through this method.
	/// </summary>
	public void Action_GotoURL(string urlstring)
	{
		Application.OpenURL(urlstring);
	}

	public void gotoURLAppStore()
	{
		Action_GotoURL("https://play.google.com/store/apps/details?id=com.pelviza.pelviza");
	}
}
}
