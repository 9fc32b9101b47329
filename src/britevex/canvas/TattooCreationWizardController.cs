/*
 * Runs a five-page popup wizard as a state machine that advances once per frame. The public calls
 * StartShowingPage1, GoForwardToPageN, GoBackToPageN and StartHidingTCW only set start positions
 * and activate objects, then set tcwWindowState. Update then calls transitionTCWAnimation, which
 * moves the parent or two neighbouring pages one step each frame. When the target is reached it
 * sets TCW_IS_SHOWN and leaves only the page that arrived active. Each slide takes about 0.2
 * seconds, because its speed is the slide distance divided by 0.20.
 */
using UnityEngine;

namespace britevex.canvas {
    public class TattooCreationWizardController : MonoBehaviour
    {
        /// <summary>
        /// Static handle to the instance that Awake keeps. It is null until the first Awake runs.
        /// </summary>
        public static TattooCreationWizardController theController = null;
        
        /// <summary>
        /// The canvas and the parent are both turned off in Start and turned back on by
        /// activateTCWParents. Nothing in this class turns them off again after hiding.
        /// </summary>
        public GameObject TattooCreationWizardCanvas;
        /// <summary>
        /// The reveal and hide animations move this object along y. It must hold the pages, because
        /// the pages move only along x relative to it.
        /// </summary>
        public GameObject TattooCreationWizardParent;
        /// <summary>
        /// The close button is enabled only once the reveal finishes, and disabled only once the
        /// hide finishes.
        /// </summary>
        public GameObject TattooCreationWizardCloseButton;
        /// <summary>
        /// Exactly one page is active when the wizard is at rest. During a slide, the two pages
        /// involved are both active so that both are drawn.
        /// </summary>
        public GameObject TattooCreationWizard_Page1;
        public GameObject TattooCreationWizard_Page2;
        public GameObject TattooCreationWizard_Page3;
        public GameObject TattooCreationWizard_Page4;
        public GameObject TattooCreationWizard_Page5;
        
        /// <summary>
        /// TCW_NONE and TCW_IS_SHOWN are idle states with no case in transitionTCWAnimation. Every
        /// other value is an animation in progress. Each FORWARDTO or BACKTO state names the page
        /// that will end up on screen.
        /// </summary>
        public enum TCW_WINDOW_STATES { TCW_NONE, TCW_REVEALING,
            TCW_BACKTO_PAGE1,
            TCW_FORWARDTO_PAGE2, TCW_BACKTO_PAGE2,
            TCW_FORWARDTO_PAGE3, TCW_BACKTO_PAGE3,
            TCW_FORWARDTO_PAGE4, TCW_BACKTO_PAGE4,
            TCW_FORWARDTO_PAGE5,
            TCW_IS_SHOWN, TCW_HIDING };
        /// <summary>
        /// This field starts as TCW_NONE, because that is the enum's first value. Each public
        /// method overwrites it directly, so starting a new transition mid-slide abandons the old
        /// one from wherever its pages are.
        /// </summary>
        private TCW_WINDOW_STATES tcwWindowState;

        /// <summary>
        /// The parent's y while the wizard is fully hidden above the screen. It is also the
        /// distance the reveal and hide animations cover.
        /// </summary>
        private float OFFSCREENYPOSITION = 2800.0f;
        /// <summary>
        /// The x a page sits at when it is fully off screen to the right. Its negative is the
        /// position fully off to the left.
        /// </summary>
        private float OFFSCREENXPOSITION = 2100.0f;

        /// <summary>
        /// Keeps the first instance in theController. A later instance removes only this component
        /// from its GameObject, leaving the object itself in place.
        /// </summary>
        private void Awake() {
            if (theController != null) {
                if (theController != this) {
                    Destroy(this);
                }
            } else {
                theController = this;
            }
        }

        // Use this for initialization
        public void Setup()
        {
            // The field already starts as TCW_NONE, so this matters only when Setup is called
            // after a transition has begun. In that case it stops the animation wherever it
            // stands.
            tcwWindowState = TCW_WINDOW_STATES.TCW_NONE;
        }
        
        // Use this for initialization
        void Start ()
        {
            // The wizard starts hidden. StartShowingPage1 must be called to bring it in.
            TattooCreationWizardCanvas.SetActive(false);
            TattooCreationWizardParent.SetActive(false);
        }
        
        // Update is called once per frame
        void Update ()
        {
            // Runs every frame. It does nothing while the state is TCW_NONE or TCW_IS_SHOWN.
            transitionTCWAnimation();
        }
        
        /// <summary>
        /// Each case moves the objects by speed times Time.deltaTime and clamps them at their
        /// target. Completion is tested on the clamped value, so the state changes on the exact
        /// frame the target is hit. In the paired-page cases only the second page's position is
        /// tested. Both pages move at the same speed over the same 2100 distance, so they finish on
        /// the same frame.
        /// </summary>
        private void transitionTCWAnimation()
        {
            switch(tcwWindowState)
            {
                case TCW_WINDOW_STATES.TCW_REVEALING:
                {
                    Vector3 localPosition = TattooCreationWizardParent.transform.localPosition;
                    // The speed is 2800 / 0.20 = 14000 units per second. At 60 fps (deltaTime
                    // about 0.0167) that is about 233 units per frame, so the parent drops from
                    // 2800 to 0 in about 12 frames. Mathf.Max stops it from passing 0.
                    localPosition.y = Mathf.Max(localPosition.y - Time.deltaTime * (OFFSCREENYPOSITION/0.20f), 0.0f);
                    TattooCreationWizardParent.transform.localPosition = localPosition;

                    if (localPosition.y <= 0.0f)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        // The close button appears only after the slide-in ends, so the wizard
                        // cannot be closed mid-reveal.
                        TattooCreationWizardCloseButton.SetActive(true);
                        localPosition.y = 0.0f;
                        localPosition.x = 0.0f;
                        TattooCreationWizardParent.transform.localPosition = localPosition;
                        // Page 1 gets x 0 and y 0 from the parent's vector, but keeps the parent's
                        // z. This puts page 1 centred before it is made the only visible page.
                        TattooCreationWizard_Page1.transform.localPosition = localPosition;
                        // This switches page 1 on and pages 2 to 5 off. StartShowingPage1 never
                        // activates page 1 itself, so page 1 is first enabled here, at the end of
                        // the reveal.
                        TCWShowPage1();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_BACKTO_PAGE1:
                {
                    Vector3 position = TattooCreationWizard_Page1.transform.localPosition;
                    // Going back, the earlier page comes in from -2100 towards 0 at 2100 / 0.20 =
                    // 10500 units per second, about 175 units per frame at 60 fps. Mathf.Min stops
                    // it at 0.
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page1.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page2.transform.localPosition;
                    // The later page leaves to the right, from 0 to 2100, and is clamped there.
                    // Its position decides when the slide is over.
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), OFFSCREENXPOSITION);
                    TattooCreationWizard_Page2.transform.localPosition = position;
                    
                    // After the slide, page 2 is deactivated by TCWShowPage1 and keeps x 2100.
                    // GoForwardToPage2 resets it to 2100 before the next use anyway.
                    if (position.x >= OFFSCREENXPOSITION)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        // This vector holds page 2's y and z, so the snap also gives page 1 those
                        // values.
                        position.x = 0.0f;
                        TattooCreationWizard_Page1.transform.localPosition = position;
                        TCWShowPage1();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_BACKTO_PAGE2:
                {
                    Vector3 position = TattooCreationWizard_Page2.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page2.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page3.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), OFFSCREENXPOSITION);
                    TattooCreationWizard_Page3.transform.localPosition = position;
                    
                    if (position.x >= OFFSCREENXPOSITION)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page2.transform.localPosition = position;
                        TCWShowPage2();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_BACKTO_PAGE3:
                {
                    Vector3 position = TattooCreationWizard_Page3.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page3.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page4.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), OFFSCREENXPOSITION);
                    TattooCreationWizard_Page4.transform.localPosition = position;
                    
                    if (position.x >= OFFSCREENXPOSITION)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page3.transform.localPosition = position;
                        TCWShowPage3();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_BACKTO_PAGE4:
                {
                    Vector3 position = TattooCreationWizard_Page4.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page4.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page5.transform.localPosition;
                    position.x = Mathf.Min(position.x + Time.deltaTime * (OFFSCREENXPOSITION/0.20f), OFFSCREENXPOSITION);
                    TattooCreationWizard_Page5.transform.localPosition = position;
                    
                    if (position.x >= OFFSCREENXPOSITION)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page4.transform.localPosition = position;
                        TCWShowPage4();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE2:
                {
                    Vector3 position = TattooCreationWizard_Page1.transform.localPosition;
                    // Going forward, the current page slides left from 0 and is clamped at -2100,
                    // fully off screen.
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), -OFFSCREENXPOSITION);
                    TattooCreationWizard_Page1.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page2.transform.localPosition;
                    // The incoming page moves from 2100 towards 0, and its arrival ends the
                    // transition. Without GoForwardToPage2 first placing it at 2100, it would
                    // start from wherever it was left.
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page2.transform.localPosition = position;
                    
                    // Mathf.Max has already clamped x at 0, so this condition holds exactly on the
                    // arrival frame.
                    if (position.x <= 0.0f)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page2.transform.localPosition = position;
                        TCWShowPage2();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE3:
                {
                    // This log runs every frame while the state lasts, not once per transition.
                    // The same is true of the page 4, page 5 and hiding logs.
                    Debug.Log("TCW: Showing Page 3");
                    
                    Vector3 position = TattooCreationWizard_Page2.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), -OFFSCREENXPOSITION);
                    TattooCreationWizard_Page2.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page3.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page3.transform.localPosition = position;
                    
                    if (position.x <= 0.0f)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page3.transform.localPosition = position;
                        TCWShowPage3();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE4:
                {
                    Debug.Log("TCW: Showing Page 4");
                    
                    Vector3 position = TattooCreationWizard_Page3.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), -OFFSCREENXPOSITION);
                    TattooCreationWizard_Page3.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page4.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page4.transform.localPosition = position;
                    
                    if (position.x <= 0.0f)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page4.transform.localPosition = position;
                        TCWShowPage4();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE5:
                {
                    Debug.Log("TCW: Showing Page 5");
                    
                    Vector3 position = TattooCreationWizard_Page4.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), -OFFSCREENXPOSITION);
                    TattooCreationWizard_Page4.transform.localPosition = position;
                    
                    position = TattooCreationWizard_Page5.transform.localPosition;
                    position.x = Mathf.Max(position.x - Time.deltaTime * (OFFSCREENXPOSITION/0.20f), 0.0f);
                    TattooCreationWizard_Page5.transform.localPosition = position;
                    
                    if (position.x <= 0.0f)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_IS_SHOWN;
                        position.x = 0.0f;
                        TattooCreationWizard_Page5.transform.localPosition = position;
                        TCWShowPage5();
                    }
                }
                break;
                case TCW_WINDOW_STATES.TCW_HIDING:
                {
                    Debug.Log("POPOVER: Hiding Popover");
                    
                    Vector3 localPosition = TattooCreationWizardParent.transform.localPosition;
                
                    // The parent rises by 14000 units per second and is clamped at 2800, taking
                    // about 0.2 seconds, the reverse of the reveal.
                    localPosition.y = Mathf.Min(localPosition.y + Time.deltaTime * (OFFSCREENYPOSITION/0.20f), OFFSCREENYPOSITION);
                    TattooCreationWizardParent.transform.localPosition = localPosition;

                    // At the top, the state returns to TCW_NONE so Update stops moving anything.
                    // The canvas, the parent and the last active page stay active, just off
                    // screen.
                    if (localPosition.y >= OFFSCREENYPOSITION)
                    {
                        tcwWindowState = TCW_WINDOW_STATES.TCW_NONE;
                        TattooCreationWizardCloseButton.SetActive(false);
                    }
                }
                break;
            }
        }
        
        /*-----------------------------------------------------*/
        /*            TCW WINDOW PUBLIC METHODS                */
        /*-----------------------------------------------------*/
        private void activateTCWParents()
        {
            // This must happen after StartShowingPage1 has moved the parent off screen, so the
            // wizard never appears at its old position for a frame.
            TattooCreationWizardParent.SetActive(true);
            TattooCreationWizardCanvas.SetActive(true);
        }
        
        /// <summary>
        /// The parent is placed at y 2800 and the state is set to TCW_REVEALING. The slide itself
        /// then happens over the next frames in transitionTCWAnimation.
        /// </summary>
        public void StartShowingPage1()
        {
            /* set the start position right off the top of the screen */
            Vector2 startPosition = TattooCreationWizardParent.transform.localPosition;
            // Reading localPosition into a Vector2 drops z, and assigning it back sets z to 0. So
            // this call also resets the parent's z.
            startPosition.y = OFFSCREENYPOSITION;
            TattooCreationWizardParent.transform.localPosition = startPosition;
            
            /* now activate the popover parent containers */
            activateTCWParents();

            /* then transition the popover into view over time */
            tcwWindowState = TCW_WINDOW_STATES.TCW_REVEALING;
        }

        /// <summary>
        /// Both pages are enabled so that both are drawn while they slide side by side. Page 1 is
        /// centred and page 2 waits at x 2100, which are the start positions the
        /// TCW_FORWARDTO_PAGE2 case expects. As with every Vector2 round trip in this class, both
        /// pages' z becomes 0.
        /// </summary>
        public void GoForwardToPage2()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page1.SetActive(true);
            TattooCreationWizard_Page2.SetActive(true);
            
            /* place page 1 on screen */
            Vector2 page1Pos = TattooCreationWizard_Page1.transform.localPosition;
            page1Pos.x = 0.0f;
            TattooCreationWizard_Page1.transform.localPosition = page1Pos;
            
            /* pre position page 2 off screen right */
            Vector2 page2Pos = TattooCreationWizard_Page2.transform.localPosition;
            page2Pos.x = OFFSCREENXPOSITION;
            TattooCreationWizard_Page2.transform.localPosition = page2Pos;
            
            // Setting the state is what starts the slide. This method moves nothing beyond the
            // start positions.
            tcwWindowState = TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE2;
        }

        /// <summary>
        /// This follows the same steps as GoForwardToPage2, one page later. Page 2 is centred and
        /// page 3 waits at 2100.
        /// </summary>
        public void GoForwardToPage3()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page2.SetActive(true);
            TattooCreationWizard_Page3.SetActive(true);
            
            /* place page 2 on screen */
            Vector2 page2Pos = TattooCreationWizard_Page2.transform.localPosition;
            page2Pos.x = 0.0f;
            TattooCreationWizard_Page2.transform.localPosition = page2Pos;
            
            /* pre position page 3 off screen right */
            Vector2 page3Pos = TattooCreationWizard_Page3.transform.localPosition;
            page3Pos.x = OFFSCREENXPOSITION;
            TattooCreationWizard_Page3.transform.localPosition = page3Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE3;
        }
        
        /// <summary>
        /// Page 3 is centred and page 4 waits off screen right at 2100. The TCW_FORWARDTO_PAGE4
        /// case then slides both left.
        /// </summary>
        public void GoForwardToPage4()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page3.SetActive(true);
            TattooCreationWizard_Page4.SetActive(true);
            
            /* place page 3 on screen */
            Vector2 page3Pos = TattooCreationWizard_Page3.transform.localPosition;
            page3Pos.x = 0.0f;
            TattooCreationWizard_Page3.transform.localPosition = page3Pos;
            
            /* pre position page 4 off screen right */
            Vector2 page4Pos = TattooCreationWizard_Page4.transform.localPosition;
            page4Pos.x = OFFSCREENXPOSITION;
            TattooCreationWizard_Page4.transform.localPosition = page4Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE4;
        }

        /// <summary>
        /// Page 4 is centred and page 5 waits at 2100. Page 5 is the last page, so there is no
        /// forward method beyond this one.
        /// </summary>
        public void GoForwardToPage5()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page4.SetActive(true);
            TattooCreationWizard_Page5.SetActive(true);
            
            /* place page 4 on screen */
            Vector2 page4Pos = TattooCreationWizard_Page4.transform.localPosition;
            page4Pos.x = 0.0f;
            TattooCreationWizard_Page4.transform.localPosition = page4Pos;
            
            /* pre position page 5 off screen right */
            Vector2 page5Pos = TattooCreationWizard_Page5.transform.localPosition;
            page5Pos.x = OFFSCREENXPOSITION;
            TattooCreationWizard_Page5.transform.localPosition = page5Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_FORWARDTO_PAGE5;
        }

        /// <summary>
        /// This mirrors the forward methods. The page being left (page 2) is centred, and the page
        /// returned to (page 1) waits off screen left at -2100, ready to slide right.
        /// </summary>
        public void GoBackToPage1()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page2.SetActive(true);
            TattooCreationWizard_Page1.SetActive(true);

            /* place page 2 on screen */
            Vector2 page2Pos = TattooCreationWizard_Page2.transform.localPosition;
            page2Pos.x = 0.0f;
            TattooCreationWizard_Page2.transform.localPosition = page2Pos;
            
            /* pre position page 1 off screen left */
            Vector2 page1Pos = TattooCreationWizard_Page1.transform.localPosition;
            // The TCW_BACKTO_PAGE1 case moves page 1 from here to 0 while page 2 goes from 0 to
            // 2100.
            page1Pos.x = -OFFSCREENXPOSITION;
            TattooCreationWizard_Page1.transform.localPosition = page1Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_BACKTO_PAGE1;
        }
        
        /// <summary>
        /// Page 3 is centred and page 2 waits at -2100. The TCW_BACKTO_PAGE2 case then moves both
        /// to the right.
        /// </summary>
        public void GoBackToPage2()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page3.SetActive(true);
            TattooCreationWizard_Page2.SetActive(true);

            /* place page 3 on screen */
            Vector2 page3Pos = TattooCreationWizard_Page3.transform.localPosition;
            page3Pos.x = 0.0f;
            TattooCreationWizard_Page3.transform.localPosition = page3Pos;
            
            /* pre position page 2 off screen left */
            Vector2 page2Pos = TattooCreationWizard_Page2.transform.localPosition;
            page2Pos.x = -OFFSCREENXPOSITION;
            TattooCreationWizard_Page2.transform.localPosition = page2Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_BACKTO_PAGE2;
        }

        /// <summary>
        /// Page 4 is centred and page 3 waits off screen left, ready for the TCW_BACKTO_PAGE3
        /// slide.
        /// </summary>
        public void GoBackToPage3()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page4.SetActive(true);
            TattooCreationWizard_Page3.SetActive(true);

            /* place page 4 on screen */
            Vector2 page4Pos = TattooCreationWizard_Page4.transform.localPosition;
            page4Pos.x = 0.0f;
            TattooCreationWizard_Page4.transform.localPosition = page4Pos;
            
            /* pre position page 3 off screen left */
            Vector2 page3Pos = TattooCreationWizard_Page3.transform.localPosition;
            page3Pos.x = -OFFSCREENXPOSITION;
            TattooCreationWizard_Page3.transform.localPosition = page3Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_BACKTO_PAGE3;
        }
        
        /// <summary>
        /// Page 5 is centred and page 4 waits at -2100. There is no back method from page 1.
        /// </summary>
        public void GoBackToPage4()
        {
            /* put the containers into place first */
            TattooCreationWizard_Page5.SetActive(true);
            TattooCreationWizard_Page4.SetActive(true);

            /* place page 5 on screen */
            Vector2 page5Pos = TattooCreationWizard_Page5.transform.localPosition;
            page5Pos.x = 0.0f;
            TattooCreationWizard_Page5.transform.localPosition = page5Pos;
            
            /* pre position page 4 off screen left */
            Vector2 page4Pos = TattooCreationWizard_Page4.transform.localPosition;
            page4Pos.x = -OFFSCREENXPOSITION;
            TattooCreationWizard_Page4.transform.localPosition = page4Pos;
            
            tcwWindowState = TCW_WINDOW_STATES.TCW_BACKTO_PAGE4;
        }

        /// <summary>
        /// This leaves page 1 as the single active page and does not move anything. The transitions
        /// call it when they end, but calling it directly switches pages with no animation.
        /// </summary>
        public void TCWShowPage1()
        {
            TattooCreationWizard_Page1.SetActive(true);
            TattooCreationWizard_Page2.SetActive(false);
            TattooCreationWizard_Page3.SetActive(false);
            TattooCreationWizard_Page4.SetActive(false);
            TattooCreationWizard_Page5.SetActive(false);
        }

        /// <summary>
        /// This makes page 2 the only active page. It is called at the end of both the forward
        /// slide to page 2 and the back slide from page 3.
        /// </summary>
        public void TCWShowPage2()
        {
            TattooCreationWizard_Page1.SetActive(false);
            TattooCreationWizard_Page2.SetActive(true);
            TattooCreationWizard_Page3.SetActive(false);
            TattooCreationWizard_Page4.SetActive(false);
            TattooCreationWizard_Page5.SetActive(false);
        }
        
        public void TCWShowPage3()
        {
            TattooCreationWizard_Page1.SetActive(false);
            TattooCreationWizard_Page2.SetActive(false);
            TattooCreationWizard_Page3.SetActive(true);
            TattooCreationWizard_Page4.SetActive(false);
            TattooCreationWizard_Page5.SetActive(false);
        }

        public void TCWShowPage4()
        {
            TattooCreationWizard_Page1.SetActive(false);
            TattooCreationWizard_Page2.SetActive(false);
            TattooCreationWizard_Page3.SetActive(false);
            TattooCreationWizard_Page4.SetActive(true);
            TattooCreationWizard_Page5.SetActive(false);
        }
        
        public void TCWShowPage5()
        {
            TattooCreationWizard_Page1.SetActive(false);
            TattooCreationWizard_Page2.SetActive(false);
            TattooCreationWizard_Page3.SetActive(false);
            TattooCreationWizard_Page4.SetActive(false);
            TattooCreationWizard_Page5.SetActive(true);
        }
        
        /// <summary>
        /// This sets TCW_HIDING, so the parent starts rising on the next frame. The close button
        /// stays visible until the parent reaches 2800.
        /// </summary>
        public void StartHidingTCW()
        {
            Debug.Log("POPOVER: Starting Hiding Popover");
            // reappearCurrentMenu is called on the shared CanvasController instance at the start
            // of the hide, not when the slide-out finishes.
            CanvasController.theCanvasController.reappearCurrentMenu();
            tcwWindowState = TCW_WINDOW_STATES.TCW_HIDING;
        }
    }
}
