/*
 * Runs a help panel and a four-page swipeable tutorial overlay as a state machine that advances
 * once per frame. Public entry methods place a panel off screen, hide the AR GUI, pause tracking
 * through other singletons, and then set a starting state. Update calls
 * transitionTutorialAnimation, which slides panels toward their resting position, fades
 * Tutorial_Background2, and moves to the next state when a target is reached. While a page rests
 * in a SHOWING state, Update sends touch or mouse drags to offsetWindowsBy so the pages follow the
 * finger, and sends the release to releaseSwiping to pick the next state. The hiding states end by
 * deactivating the panel, showing the AR GUI again and unpausing tracking.
 */
using UnityEngine;
using UnityEngine.UI;

namespace britevex.canvas
{
public class TutorialCanvasController : MonoBehaviour
{
    /// <summary>
    /// Static handle to the first instance that runs Awake; later instances do not replace it.
    /// </summary>
    public static TutorialCanvasController theTutorialCanvas = null;

	/// <summary>
	/// REVEALING states slide a panel in from its start position. BACKTO states move a page
	/// rightward from left of centre back to 0. SHOWING states hold a page still and are the only
	/// states in which Update reads input. HIDING states slide a panel out and then return to
	/// TUTORIAL_NONE.
	/// </summary>
	public enum TUTORIAL_WINDOW_STATES {
		TUTORIAL_NONE,
		TUTORIAL_REVEALING_HELP,
		TUTORIAL_SHOWING_HELP,
		TUTORIAL_HIDING_HELP,
		TUTORIAL_REVEALING_BACKGROUND,
		TUTORIAL_REVEALING_PAGE1,
		TUTORIAL_BACKTO_PAGE1,
		TUTORIAL_SHOWING_PAGE1,
		TUTORIAL_REVEALING_PAGE2,
		TUTORIAL_BACKTO_PAGE2,
		TUTORIAL_SHOWING_PAGE2,
		TUTORIAL_REVEALING_PAGE3,
		TUTORIAL_BACKTO_PAGE3,
		TUTORIAL_SHOWING_PAGE3,
		TUTORIAL_REVEALING_PAGE4,
		TUTORIAL_BACKTO_PAGE4,
		TUTORIAL_SHOWING_PAGE4,
		TUTORIAL_HIDING_PAGE4,
		TUTORIAL_HIDING_BACKGROUND
	}

	/// <summary>
	/// Horizontal off-screen distance in local units. Every horizontal slide moves at
	/// OFFSCREENXPOSITION / 0.2f = 10500 units per second, so a 2100-unit slide takes 0.2 s, or
	/// about 175 units per frame at 60 fps (deltaTime ≈ 0.0167).
	/// </summary>
	private float OFFSCREENXPOSITION = 2100;
	/// <summary>
	/// Vertical off-screen distance for TutorialParent. Vertical slides move at 2800 / 0.2 = 14000
	/// units per second, again 0.2 s for the full travel. The page-to-page states also use its
	/// negative, -2800, as the leftmost clamp for the outgoing page.
	/// </summary>
	private float OFFSCREENYPOSITION = 2800;

    public GameObject TutorialParent;
    public GameObject HelpParent;

    /// <summary>
    /// Filled with the app version each time the help panel opens.
    /// </summary>
    public Text HelpParent_AppVersionText;


    public GameObject TutorialPage1;
	public GameObject TutorialPage2;
	public GameObject TutorialPage3;
	public GameObject TutorialPage4;

	/// <summary>
	/// Only Tutorial_Background2 has its Image alpha faded. A resting odd page shows only
	/// Background2 at full alpha; a resting even page shows only Background1.
	/// </summary>
	public GameObject Tutorial_Background1;
	public GameObject Tutorial_Background2;

	/// <summary>
	/// SetPhoneType activates these Android bodies and hides the iPhone ones, with no platform
	/// check.
	/// </summary>
	public GameObject TutorialPage1_BodyAndroid;
	public GameObject TutorialPage1_BodyIphone;
	public GameObject TutorialPage2_BodyAndroid;
	public GameObject TutorialPage2_BodyIphone;
	public GameObject TutorialPage3_BodyAndroid;
	public GameObject TutorialPage3_BodyIphone;
	public GameObject TutorialPage4_BodyAndroid;
	public GameObject TutorialPage4_BodyIphone;

	/// <summary>
	/// Toggled by the six-second cycle in the SHOWING_PAGE4 state.
	/// </summary>
	public GameObject TutorialPage4_Animation1;
	public GameObject TutorialPage4_Animation2;
	public GameObject TutorialPage4_Animation3;
	public GameObject TutorialPage4_Animation4;

	private TUTORIAL_WINDOW_STATES tutorialWindowState;

	/// <summary>
	/// Screen.width in pixels, read once in Start. Drag positions and background alpha fractions
	/// are measured against this cached value.
	/// </summary>
	private float ScreenWidth;

	// Check to see if swiping is being operated
	private bool isSwipe;
	/// <summary>
	/// Drag threshold in screen pixels. Releases within ±20 px keep the current page, and mouse
	/// drags under it do not move the pages.
	/// </summary>
	private float minSwipeDistX = 20;
	/// <summary>
	/// Screen-pixel position where the current touch or mouse press began; each drag offset is
	/// measured from it.
	/// </summary>
	private Vector2 fingerStartPos;

	/// <summary>
	/// Time.fixedTime at which the last page transition finished; the SHOWING_PAGE4 animation cycle
	/// counts seconds from it.
	/// </summary>
	private static float tutorialAnimationTiming;


	// Use this for initialization
	void Awake () {

		// The first instance to wake keeps itself as theTutorialCanvas. A later instance destroys
		// only this component, not its GameObject.
		if (theTutorialCanvas != null) 
		{
			if (theTutorialCanvas != this) {
				Destroy(this);
			}
		} 
		else 
		{
			theTutorialCanvas = this;
		}
	}

	public void Setup () 
	{
		// Resets the state without moving or hiding any panel.
		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_NONE;
	}

	void Start() {
		// Every panel starts hidden before anything is shown; the screen width is cached
		// afterwards for the drag and fade maths.
		TutorialHideWindows();
		ScreenWidth = Screen.width;

		SetPhoneType ();
	}
		
	void Update () {

		// The state's per-frame animation runs before input is handled. During a drag,
		// offsetWindowsBy therefore overwrites, in the same frame, the background visibility and
		// alpha that the SHOWING state has just set.
		transitionTutorialAnimation ();

		// Input is read only while a page rests; touches and clicks during slides and in the help
		// states are ignored.
		if (tutorialWindowState == TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1 ||
		    tutorialWindowState == TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2 ||
		    tutorialWindowState == TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3 ||
		    tutorialWindowState == TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4)
		{
			// Touch input takes precedence; the mouse branches run only when no finger is down.
			if( Input.touchCount > 0 )
			{
				foreach (Touch t in Input.touches) {

					float x;


					switch (t.phase)
					{
						//User Touched the screen
					case TouchPhase.Began:

						isSwipe = true;
                        fingerStartPos = t.position;

						break;

						//User Releases Finger from Screen
					case TouchPhase.Ended:

						// Ended is handled exactly like Canceled: the final offset goes to
						// releaseSwiping.
						goto case TouchPhase.Canceled;



						//User is dragging finger across screen
					case TouchPhase.Moved:

						// Unlike the mouse path, touch drags move the pages even within
						// minSwipeDistX.
						if (isSwipe)
						{

							// Positive x is a drag to the right, negative to the left, in screen
							// pixels.
							x = t.position.x - fingerStartPos.x;

							offsetWindowsBy( x );

						}

						break;

					case TouchPhase.Canceled:

						if (isSwipe)
						{
							x = t.position.x - fingerStartPos.x;
							// isSwipe is cleared before releasing, so a repeated end event for the
							// same gesture does nothing.
							isSwipe = false;

							releaseSwiping(x);
						}

						break;



					default: 

						break;

					}
				}
			}
			else if (Input.GetMouseButtonDown(0))
			{
				isSwipe = true;
				// A mouse press starts a drag only when no touch is active.
				fingerStartPos = Input.mousePosition;
			}
			else if (Input.GetMouseButtonUp(0))
			{
				float x;
				// Example: press at x=600 and release at x=420 gives x=-180, a left swipe past the
				// 20 px threshold.
				x = Input.mousePosition.x - fingerStartPos.x;
				isSwipe = false;

				releaseSwiping(x);

			}
			else if (isSwipe)
			{

				// Mouse drags under minSwipeDistX pixels are ignored so that a plain click does
				// not shift the pages.
				if (Mathf.Abs ( Input.mousePosition.x - fingerStartPos.x ) > minSwipeDistX)
				{

					float x;

					x = Input.mousePosition.x - fingerStartPos.x;
					
					offsetWindowsBy( x );

				}


			}

		}
	}

	private void transitionTutorialAnimation () {

		Vector3 childposition;
		// Looked up on every frame. A missing Image only skips the fades; the activations and
		// moves still run.
		Image canvasImage = Tutorial_Background2.GetComponent<Image> ();

		float timeValue;

		switch (tutorialWindowState) {
		case TUTORIAL_WINDOW_STATES.TUTORIAL_NONE:

			// nothing to do, static
			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_BACKGROUND:


			childposition = TutorialParent.transform.localPosition;

			// Slides TutorialParent down from y=2800 toward 0. Mathf.Max stops it at exactly 0, so
			// the arrival test fires.
			childposition.y = Mathf.Max (childposition.y - (Time.deltaTime * (OFFSCREENYPOSITION / 0.2f)), 0.0f);
			childposition.x = 0.0f;

			TutorialParent.transform.localPosition = childposition;

			if (childposition.y <= 0.0f) {

				childposition.y = 0.0f;
				childposition.x = 0.0f;

				TutorialParent.transform.localPosition = childposition;

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE1;

				// Page 1 is activated at its current x; REVEALING_PAGE1 then slides it to 0 from
				// whichever side it is on.
				TutorialPage1.SetActive (true);
				childposition = TutorialPage1.transform.localPosition;


				TutorialPage1.transform.localPosition = childposition;
			}

			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_HELP:

			childposition = HelpParent.transform.localPosition;

			// Slides HelpParent rightward to 0. Action_StartShowingHelp does not reposition
			// HelpParent, so it starts from where the last completed HIDING_HELP left it (-2100).
			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			HelpParent.transform.localPosition = childposition;

			if (childposition.x >= 0.0f) {

				childposition.x = 0.0f;


				HelpParent.transform.localPosition = childposition;

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_HELP;

			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE1:


			childposition = TutorialPage1.transform.localPosition;


            // Page 1 may arrive from the right (TutorialShowPage1 puts it at +2100, and a right
            // swipe on page 1 leaves it right of centre) or from the left. The step direction
            // follows the sign, and both clamps stop at exactly 0.
            if (childposition.x > 0.0f)
            {
                childposition.x = Mathf.Max(childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);
            } else
            {
                childposition.x = Mathf.Min(childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);
            }

            TutorialPage1.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Background2 alpha rises as the page nears centre: alpha = |W - |x|| / W. With
                // W=1080, x=540 gives 0.5 and x=0 gives 1.
                canvasImage.color = new Color( 1.0f, 1.0f, 1.0f, Mathf.Abs( (ScreenWidth - Mathf.Abs( childposition.x )) / ScreenWidth ) );
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            // Exact equality holds here because the clamps above assign 0.0f exactly.
            if ( childposition.x == 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1;

				childposition.x = 0;


				TutorialPage1.transform.localPosition = childposition;

				// The timing reference restarts on every arrival at a resting page.
				tutorialAnimationTiming = Time.fixedTime;
				
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE1:


			childposition = TutorialPage1.transform.localPosition;


			// Page 1 returns from the left after a right swipe on page 2; Mathf.Min clamps the
			// rightward step at 0.
			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage1.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((ScreenWidth - childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x >= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1;

				childposition.x = 0;


				TutorialPage1.transform.localPosition = childposition;

				tutorialAnimationTiming = Time.fixedTime;
				
			}

			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1:


            //Page 1 Background
            if (canvasImage != null)
            {
                // The resting look of page 1 is reapplied on every frame: Background2 fully opaque
                // and Background1 hidden.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }

            Tutorial_Background1.SetActive(false);
            Tutorial_Background2.SetActive(true);


            break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE2:


			childposition = TutorialPage1.transform.localPosition;


			// Outgoing page 1 and incoming page 2 move left by the same step, so their spacing is
			// kept. Page 1 stops at -2800 if it gets there.
			childposition.x = Mathf.Max ( childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage1.transform.localPosition = childposition;

			childposition = TutorialPage2.transform.localPosition;

			childposition.x = Mathf.Max (childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage2.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Alpha = |x|/W falls to 0 as page 2 reaches centre, matching SHOWING_PAGE2, where
                // Background2 is inactive. With W=1080, x=270 gives 0.25.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x <= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2;

				childposition.x = 0;


				TutorialPage2.transform.localPosition = childposition;

				// The outgoing page is deactivated only after the incoming page lands.
				TutorialPage1.SetActive (false);

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE2:



			childposition = TutorialPage1.transform.localPosition;


			// Page 1 is stepped right, but Mathf.Min holds it at or left of -2800.
			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage1.transform.localPosition = childposition;

			childposition = TutorialPage2.transform.localPosition;

			// Page 2 returns from the left after a right swipe on page 3.
			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage2.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Same |x|/W fade as the forward slide, so Background2 is transparent when page 2
                // lands.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x >= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2;

				childposition.x = 0;


				TutorialPage2.transform.localPosition = childposition;

				TutorialPage1.SetActive (false);

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2:
            // On a resting even page only Background1 is shown; Background2's alpha keeps whatever
            // value the slide left.
            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(false);
			break;

		



		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE3:


			childposition = TutorialPage2.transform.localPosition;


			// Same paired slide as for page 2, one page later.
			childposition.x = Mathf.Max ( childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage2.transform.localPosition = childposition;

			childposition = TutorialPage3.transform.localPosition;

			childposition.x = Mathf.Max (childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage3.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Odd-page fade: as for page 1, alpha climbs to 1 on arrival, matching
                // SHOWING_PAGE3.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((ScreenWidth - Mathf.Abs(childposition.x)) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x <= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3;

				childposition.x = 0;


				TutorialPage3.transform.localPosition = childposition;

				TutorialPage2.SetActive (false);

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE3:



			childposition = TutorialPage2.transform.localPosition;


			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage2.transform.localPosition = childposition;

			childposition = TutorialPage3.transform.localPosition;

			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage3.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Page 3 returns from the left after a right swipe on page 4.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((ScreenWidth - childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x >= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3;

				childposition.x = 0;


				TutorialPage3.transform.localPosition = childposition;

				TutorialPage2.SetActive (false);

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3:

            //Page 1 Background
            if (canvasImage != null)
            {
                // Same resting look as page 1.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }

            Tutorial_Background1.SetActive(false);
            Tutorial_Background2.SetActive(true);
            break;





		case TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE4:


			childposition = TutorialPage3.transform.localPosition;


			childposition.x = Mathf.Max ( childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage3.transform.localPosition = childposition;

			childposition = TutorialPage4.transform.localPosition;

			childposition.x = Mathf.Max (childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage4.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                // Even-page fade, ending transparent as it does for page 2.
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x <= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4;

				childposition.x = 0;


				TutorialPage4.transform.localPosition = childposition;

				TutorialPage3.SetActive (false);


				// Starts the page 4 animation at the frames shown in second 0 of its cycle.
				TutorialPage4_Animation1.SetActive ( true );
				TutorialPage4_Animation2.SetActive ( false );
				TutorialPage4_Animation3.SetActive ( true );
				TutorialPage4_Animation4.SetActive ( false );

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE4:



			childposition = TutorialPage3.transform.localPosition;


			// Page 4 returns from the left after a left swipe on it; page 3 is held at or left of
			// -2800 throughout.
			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage3.transform.localPosition = childposition;

			childposition = TutorialPage4.transform.localPosition;

			childposition.x = Mathf.Min (childposition.x + (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), 0.0f);

			TutorialPage4.transform.localPosition = childposition;

            //Page 1 Background
            if (canvasImage != null)
            {
                canvasImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Abs((childposition.x) / ScreenWidth));
            }

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(true);

            if ( childposition.x >= 0.0f ) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4;

				childposition.x = 0;


				TutorialPage4.transform.localPosition = childposition;

				TutorialPage3.SetActive (false);


				TutorialPage4_Animation1.SetActive ( true );
				TutorialPage4_Animation2.SetActive ( false );
				TutorialPage4_Animation3.SetActive ( true );
				TutorialPage4_Animation4.SetActive ( false );

				tutorialAnimationTiming = Time.fixedTime;
			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4:

            Tutorial_Background1.SetActive(true);
            Tutorial_Background2.SetActive(false);


			// Seconds since page 4 landed, on the same Time.fixedTime clock as
			// tutorialAnimationTiming.
			timeValue = Time.fixedTime - tutorialAnimationTiming;

			// A six-second loop: second 0 shows Animation1 and Animation3, seconds 1–2 show
			// Animation2 and Animation3, and seconds 3–5 show Animation2 and Animation4. Example:
			// 7.4 s gives 7.4 % 6 = 1.4, which floors to case 1.
			switch ( (int) Mathf.Floor( timeValue % 6 ) ) 
			{

			case 0 :

				TutorialPage4_Animation1.SetActive ( true );
				TutorialPage4_Animation2.SetActive ( false );
				TutorialPage4_Animation3.SetActive ( true );
				TutorialPage4_Animation4.SetActive ( false );
				break;

			case 1: 
			case 2 :

				TutorialPage4_Animation1.SetActive ( false );
				TutorialPage4_Animation2.SetActive ( true );
				TutorialPage4_Animation3.SetActive ( true );
				TutorialPage4_Animation4.SetActive ( false );

				break;

			case 3: 
			case 4:
			case 5 :
				TutorialPage4_Animation1.SetActive ( false );
				TutorialPage4_Animation2.SetActive ( true );
				TutorialPage4_Animation3.SetActive ( false );
				TutorialPage4_Animation4.SetActive ( true );
				break;
			
			}



			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_PAGE4:


			childposition = TutorialPage4.transform.localPosition;


			// Only TutorialPage4 is moved here, whichever page is up when hiding starts.
			childposition.x = Mathf.Max ( childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)), -OFFSCREENYPOSITION );

			TutorialPage4.transform.localPosition = childposition;

			// The finish test is at -2100 while the clamp is -2800, so this stage ends once the
			// page passes -2100.
			if (childposition.x <= -OFFSCREENXPOSITION) {

				TutorialPage4.SetActive ( false );

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_BACKGROUND;


			}

			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_BACKGROUND:


			childposition = TutorialParent.transform.localPosition;

			// TutorialParent rises back to y=2800, the position Action_StartShowingTutorial starts
			// it from.
			childposition.y = Mathf.Min (childposition.y + (Time.deltaTime * (OFFSCREENYPOSITION / 0.2f)),  OFFSCREENYPOSITION);

			TutorialParent.transform.localPosition = childposition;

			if (childposition.y >= OFFSCREENYPOSITION) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_NONE;
				TutorialParent.SetActive (false);

				// Reverses the hideArgui and PauseTracking calls made when the tutorial opened.
				GuiButtonController.theGuiButtonController.showArgui ();
				TattooEngine.theTattooEngine.UnpauseTracking();



			}

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_HELP:

			childposition = HelpParent.transform.localPosition;

			// Help slides back to x=-2100, where the next REVEALING_HELP will start it.
			childposition.x = Mathf.Max (childposition.x - (Time.deltaTime * (OFFSCREENXPOSITION / 0.2f)),  -OFFSCREENXPOSITION);

			HelpParent.transform.localPosition = childposition;

			if (childposition.x <= -OFFSCREENXPOSITION) {

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_NONE;
				HelpParent.SetActive (false);

				// Reverses the GUI and tracking changes made by Action_StartShowingHelp.
				GuiButtonController.theGuiButtonController.showArgui ();
				TattooEngine.theTattooEngine.UnpauseTracking();



			}

			break;


		}
	}


	/// <summary>
	/// Turns the final drag distance into a page change. A drag within ±minSwipeDistX (20 px) of
	/// the start leaves the state unchanged, and the pages stay where the drag left them.
	/// </summary>
	public void releaseSwiping(float x)
	{
		switch (tutorialWindowState) {
		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1:
			// Negative x is a leftward drag and moves forward a page; positive x moves back.
			// Example: x=-150 on page 2 goes to REVEALING_PAGE3.
			if (x < (-minSwipeDistX)) 
			{
				TutorialPage1.SetActive(false);
				TutorialPage2.SetActive(true);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE2;
			}
			else if (x > (minSwipeDistX)) 
			{
				// Page 1 has no earlier page, so a right swipe slides it back to centre from the
				// right via REVEALING_PAGE1.
				TutorialPage1.SetActive(true);
				TutorialPage2.SetActive(false);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE1;
			}
			break;



		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2:
			if (x < (-minSwipeDistX)) 
			{
				// The outgoing page is deactivated at once, but the reveal state still slides its
				// transform.
				TutorialPage1.SetActive(false);
				TutorialPage2.SetActive(false);
				TutorialPage3.SetActive(true);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE3;
			}
			else if (x > (minSwipeDistX)) 
			{
				TutorialPage1.SetActive(true);
				TutorialPage2.SetActive(false);
				TutorialPage3.SetActive(false);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE1;
			}
			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3:
			if (x < (-minSwipeDistX)) 
			{
				TutorialPage2.SetActive(false);
				TutorialPage3.SetActive(false);
				TutorialPage4.SetActive(true);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE4;
			}
			else if (x > (minSwipeDistX)) 
			{
				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE2;

				TutorialPage2.SetActive(true);
				TutorialPage3.SetActive(false);
				TutorialPage4.SetActive(false);
			}
			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4:
			if (x > (minSwipeDistX)) 
			{
				TutorialPage3.SetActive(true);
				TutorialPage4.SetActive(false);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE3;
			}
			else if (x < (-minSwipeDistX)) 
			{
				// Page 4 has no later page, so a left swipe brings it back from the left via
				// BACKTO_PAGE4.
				TutorialPage3.SetActive(false);
				TutorialPage4.SetActive(true);

				tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_BACKTO_PAGE4;
			}
			break;

		}
	}

	public void offsetWindowsBy( float x )
	{
		// Both backgrounds are activated on every call, before the state is checked, even when no
		// case below matches.
		Tutorial_Background1.SetActive(true);
		Tutorial_Background2.SetActive(true);

		Vector3 childposition;

		//Page 1 Background
		Image canvasImage = Tutorial_Background2.GetComponent<Image> ();

		// Positions here are in world space. The current page is placed at ScreenWidth/2 + x and
		// its neighbours one screen width to either side. Example: W=1080 and x=-200 puts page 1
		// at 340 and page 2 at 1420.
		switch (tutorialWindowState) {

		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE1:

			//Page 1 Background
			if (canvasImage != null)
			{
				// Same fade as the slides: odd pages use (W - |x|)/W, so Background2 dims as the
				// drag grows. 270 px on W=1080 gives 0.75.
				canvasImage.color = new Color( 1.0f, 1.0f, 1.0f, Mathf.Abs( (ScreenWidth - Mathf.Abs( x )) / ScreenWidth ) );
			}


			// Page 1 has no left neighbour, so only pages 1 and 2 move.
			TutorialPage1.SetActive(true);
			TutorialPage2.SetActive(true);

			childposition = TutorialPage1.transform.position;

			childposition.x = (ScreenWidth * 0.5f) + x;

			TutorialPage1.transform.position = childposition;


			childposition = TutorialPage2.transform.position;

			childposition.x = (ScreenWidth * 1.5f) + x;

			TutorialPage2.transform.position = childposition;


			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE2:

			//Page 1 Background
			if (canvasImage != null)
			{
				// Even pages use |x|/W, so Background2 appears as page 2 is dragged away. 270 px
				// on W=1080 gives 0.25.
				canvasImage.color = new Color( 1.0f, 1.0f, 1.0f, Mathf.Abs( (x) / ScreenWidth ) );
			}


			TutorialPage1.SetActive(true);
			TutorialPage2.SetActive(true);
			TutorialPage3.SetActive(true);

			childposition = TutorialPage2.transform.position;

			childposition.x = (ScreenWidth * 0.5f) + x;

			TutorialPage2.transform.position = childposition;


			childposition = TutorialPage3.transform.position;

			childposition.x = (ScreenWidth * 1.5f) + x;

			TutorialPage3.transform.position = childposition;


			childposition = TutorialPage1.transform.position;

			childposition.x = (-(ScreenWidth * 0.5f)) + x;

			TutorialPage1.transform.position = childposition;

			break;


		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE3:

			//Page 1 Background
			if (canvasImage != null)
			{
				canvasImage.color = new Color( 1.0f, 1.0f, 1.0f, Mathf.Abs( (ScreenWidth - Mathf.Abs( x )) / ScreenWidth ) );
			}


			TutorialPage2.SetActive(true);
			TutorialPage3.SetActive(true);
			TutorialPage4.SetActive(true);

			childposition = TutorialPage3.transform.position;

			childposition.x = (ScreenWidth * 0.5f) + x;

			TutorialPage3.transform.position = childposition;


			childposition = TutorialPage4.transform.position;

			childposition.x = (ScreenWidth * 1.5f) + x;

			TutorialPage4.transform.position = childposition;


			childposition = TutorialPage2.transform.position;

			childposition.x = (-(ScreenWidth * 0.5f)) + x;

			TutorialPage2.transform.position = childposition;

			break;

		case TUTORIAL_WINDOW_STATES.TUTORIAL_SHOWING_PAGE4:

			//Page 1 Background
			if (canvasImage != null)
			{
				canvasImage.color = new Color( 1.0f, 1.0f, 1.0f, Mathf.Abs( (x) / ScreenWidth ) );
			}


			// Page 4 has no right neighbour, so only pages 3 and 4 move.
			TutorialPage3.SetActive(true);
			TutorialPage4.SetActive(true);


			childposition = TutorialPage4.transform.position;

			childposition.x = (ScreenWidth * 0.5f) + x;

			TutorialPage4.transform.position = childposition;


			childposition = TutorialPage3.transform.position;

			childposition.x = (-(ScreenWidth * 0.5f)) + x;

			TutorialPage3.transform.position = childposition;


			break;


		}

	}


	/// <summary>
	/// Shows the Android bodies and hides the iPhone bodies on every run; the choice does not
	/// depend on the device.
	/// </summary>
	private void SetPhoneType() {
		
		TutorialPage1_BodyIphone.SetActive(false);
		TutorialPage2_BodyIphone.SetActive (false);
		TutorialPage3_BodyIphone.SetActive(false);
		TutorialPage4_BodyIphone.SetActive(false);

		TutorialPage1_BodyAndroid.SetActive(true);
		TutorialPage2_BodyAndroid.SetActive(true);
		TutorialPage3_BodyAndroid.SetActive(true);
		TutorialPage4_BodyAndroid.SetActive(true);
	}

	/// <summary>
	/// Deactivates both panels and all four pages and ends any drag; tutorialWindowState is left
	/// unchanged.
	/// </summary>
	public void TutorialHideWindows()
	{
		isSwipe = false;

		HelpParent.SetActive(false);

		TutorialParent.SetActive ( false );

		TutorialPage1.SetActive ( false );
		TutorialPage2.SetActive ( false );
		TutorialPage3.SetActive ( false );
		TutorialPage4.SetActive ( false );
	}

	public void Action_StartShowingHelp()
	{

		isSwipe = false;

		Debug.Log ("POPOVER: Starting Showing Help");

		Vector2 childposition;

		// Other windows are closed and the AR GUI and tracking are paused before help appears; the
		// HIDING_HELP state reverses the last two.
		CanvasController.theCanvasController.finishShowingWindows();

		// Hide / Show Stuff
		GuiButtonController.theGuiButtonController.hideFadingMessage();
		GuiButtonController.theGuiButtonController.hideArgui();
		TattooEngine.theTattooEngine.PauseTracking();


		// This repositions and deactivates TutorialParent, not HelpParent.
		childposition = TutorialParent.transform.localPosition;

		childposition.x =  -OFFSCREENXPOSITION;


		TutorialParent.transform.localPosition = childposition;

        // The version text is refreshed every time help opens.
        HelpParent_AppVersionText.text = "App Version: " + Globals.CurrentAppVersion().ToString();
        HelpParent_AppVersionText.gameObject.SetActive(true);

        HelpParent.SetActive ( true );

        TutorialParent.SetActive (false);


		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_HELP;

	}

	/// <summary>
	/// Only sets the state; HIDING_HELP deactivates the panel and restores the GUI and tracking
	/// once its slide finishes.
	/// </summary>
	public void Action_StartHidingHelp()
	{
		isSwipe = false;

		Debug.Log ("POPOVER: Starting Showing Help");

		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_HELP;

	}


	public void Action_StartShowingTutorial()
	{

		isSwipe = false;

		Vector2 childposition;

		Debug.Log ("POPOVER: Starting Showing Tutorial");

		CanvasController.theCanvasController.finishShowingWindows();


		// Hide / Show Stuff
		GuiButtonController.theGuiButtonController.hideFadingMessage();
		GuiButtonController.theGuiButtonController.hideArgui();
		TattooEngine.theTattooEngine.PauseTracking();


		childposition = TutorialParent.transform.localPosition;

		// Parks TutorialParent 2800 units up so that REVEALING_BACKGROUND can slide it down; its x
		// is not reset here.
		childposition.y = OFFSCREENYPOSITION;

		TutorialParent.transform.localPosition = childposition;

		TutorialParent.SetActive ( true );

        // All pages start inactive. Page 1 is activated when the background lands, at whatever x
        // it last had.
        TutorialPage1.SetActive(false);
        TutorialPage2.SetActive(false);
        TutorialPage3.SetActive(false);
        TutorialPage4.SetActive(false);



        tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_BACKGROUND;

	}


	/// <summary>
	/// Places page 1 at x=2100, right of centre, activates it and starts its reveal, which slides
	/// it left to 0.
	/// </summary>
	public void TutorialShowPage1() {

		isSwipe = false;

		Vector2 childposition;

		childposition = TutorialPage1.transform.localPosition;

		childposition.x =  OFFSCREENXPOSITION;

		TutorialPage1.transform.localPosition = childposition;

		TutorialPage1.SetActive (true);

		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE1;
	}


	/// <summary>
	/// Page 2 starts at x=2100. REVEALING_PAGE2 also slides page 1 left and deactivates it when
	/// page 2 lands.
	/// </summary>
	public void TutorialShowPage2() {

		isSwipe = false;

		Vector2 childposition;

		childposition = TutorialPage2.transform.localPosition;

		childposition.x =  OFFSCREENXPOSITION;

		TutorialPage2.transform.localPosition = childposition;

		TutorialPage2.SetActive (true);

		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE2;
	}


	/// <summary>
	/// Same as TutorialShowPage2, one page later, with page 2 as the outgoing page.
	/// </summary>
	public void TutorialShowPage3() {
	
		isSwipe = false;

		Vector2 childposition;

		childposition = TutorialPage3.transform.localPosition;

		childposition.x =  OFFSCREENXPOSITION;

		TutorialPage3.transform.localPosition = childposition;

		TutorialPage3.SetActive (true);

		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE3;
	}

	/// <summary>
	/// Same again for page 4, with page 3 outgoing; arrival also starts the page 4 animation cycle.
	/// </summary>
	public void TutorialShowPage4() {

		isSwipe = false;

		Vector2 childposition;

		childposition = TutorialPage4.transform.localPosition;

		childposition.x =  OFFSCREENXPOSITION;

		TutorialPage4.transform.localPosition = childposition;

		TutorialPage4.SetActive (true);

		tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_REVEALING_PAGE4;
	}

	public void TutorialStartHiding()
	{
		// Marks the intro as seen on every call, even when nothing is showing.
		UserController.theUserController.setHasSeenIntro ();

		isSwipe = false;

		// Any state other than TUTORIAL_NONE, the help states included, is sent through
		// HIDING_PAGE4 and then HIDING_BACKGROUND.
		if ( tutorialWindowState != TUTORIAL_WINDOW_STATES.TUTORIAL_NONE ) 
		{
			tutorialWindowState = TUTORIAL_WINDOW_STATES.TUTORIAL_HIDING_PAGE4;
		}

	}

}
}
