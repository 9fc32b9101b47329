/*
 * Slides a set of popover panels (my tattoos, account, password, password reset) and browser pages
 * (terms, privacy, purchase terms) on and off screen, and handles the account, password and reset
 * forms inside them. Public Action_ methods, wired as UI callbacks, park PopoverGUIParent at
 * OFFSCREENYPOSITION, enable the parents and one panel, and set popoverWindowState. Each frame
 * Update moves the parent toward y = 0; on arrival the state becomes POPOVER_IS_SHOWN and a
 * PopoverShow method finishes the panel. Hiding runs the other way: StartHidingPopover either
 * closes browser pages at once or sets POPOVER_HIDING, and the upward slide ends in hidePopovers.
 * The active flags of the panel objects are shared state that hidePopovers and StartHidingPopover
 * read to decide what to close.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using britevex.types;
using britevex.comm;


namespace britevex.canvas
{
    /*********************************************
     * CLASS - PopoverController
     * 
     *  This class controls all of the popover GUI behaviors.
     *  
     *  
     ********************************************/
    public class PopoverCanvasController : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference claimed by the first instance in Awake; other classes reach this
        /// controller through it.
        /// </summary>
        public static PopoverCanvasController thePopoverController = null;

        /// <summary>
        /// Each REVEALING state names the panel that is finished when the slide reaches y = 0.
        /// POPOVER_NONE and POPOVER_IS_SHOWN fall to the default branch of
        /// transitionPopoverAnimation, so nothing moves in them.
        /// </summary>
        public enum POPOVER_WINDOW_STATES
        {
            POPOVER_NONE,
            POPOVER_REVEALING_MYTATTOOS,
            POPOVER_REVEALING_ACCOUNT,
            POPOVER_REVEALING_BROWSER_TERMS,
            POPOVER_REVEALING_BROWSER_PRIVACY,
            POPOVER_REVEALING_BROWSER_PURCHASETERMS,
            POPOVER_REVEALING_PASSWORD_RESET,
            POPOVER_IS_SHOWN,
            POPOVER_HIDING
        }

        public GameObject PopoverGUICanvas;
        /// <summary>
        /// Object whose local y is animated: OFFSCREENYPOSITION means hidden, 0 means shown.
        /// hidePopovers deactivates it and activatePopoverParents turns it back on.
        /// </summary>
        public GameObject PopoverGUIParent;

        /// <summary>
        /// Turned on by the PopoverShow methods and Action_ShowPasswordUpdate, turned off by Setup
        /// and by the full branch of hidePopovers.
        /// </summary>
        public GameObject PopoverGUICloseButton;

        public GameObject PopoverGUIMyTattoos;
        public GameObject PopoverGUIAccount;
        public GameObject PopoverGUIPassword;
        public GameObject PopoverGUIBrowser_Terms;
        public GameObject PopoverGUIBrowser_Privacy;
        public GameObject PopoverGUIBrowser_PurchaseTerms;
        public GameObject PopoverGUIPasswordReset;

        public GameObject PopoverGUIPasswordReset_EmailTextfield;
        public Text PopoverGUIPasswordReset_Error;

        public GameObject PopoverGUIAccount_Email;
        public GameObject PopoverGUIAccount_LastName;
        public GameObject PopoverGUIAccount_FirstName;
        public Text PopoverGUIAccount_Error;

        public GameObject PopoverGUIPassword_OldPassword;
        public GameObject PopoverGUIPassword_NewPassword;
        public GameObject PopoverGUIPassword_ConfirmPassword;
        public Text PopoverGUIPassword_Error;

        // my tattoos
        public GameObject PopoverGUIMyTattoos_ListItemObject;
        /// <summary>
        /// Holds the tattoo list rows; PopoverShowMyTattoos destroys its children and rebuilds them
        /// on every open.
        /// </summary>
        public GameObject PopoverGUIMyTattoos_ScrollViewContent;

        // browser
        public GameObject PopoverBrowserPurchaseTermsPage1;
        public GameObject PopoverBrowserTermsPage1;
        public GameObject PopoverBrowserTermsPage2;
        public GameObject PopoverBrowserTermsPage3;
        public GameObject PopoverBrowserTermsPage4;

        public Button PopoverBrowserTermsButton1;
        public Button PopoverBrowserTermsButton2;
        public Button PopoverBrowserTermsButton3;
        public Button PopoverBrowserTermsButton4;

        public GameObject PopoverBrowserPrivacyPage1;
        public GameObject PopoverBrowserPrivacyPage2;
        public GameObject PopoverBrowserPrivacyPage3;

        public Button PopoverBrowserPrivacyButton1;
        public Button PopoverBrowserPrivacyButton2;
        public Button PopoverBrowserPrivacyButton3;

        POPOVER_WINDOW_STATES popoverWindowState;

        /// <summary>
        /// Local y of the parent when hidden. Both slides move at OFFSCREENYPOSITION / 0.2 = 14000
        /// units per second, so a full slide takes 0.2 s whatever this value is; at 60 fps
        /// (deltaTime about 0.0167) each step is about 233 units, about 12 frames.
        /// </summary>
        private float OFFSCREENYPOSITION = 2800f;


        /// <summary>
        /// Keeps a single controller: the first instance stores itself, and any later one destroys
        /// this component (not its GameObject).
        /// </summary>
        void Awake()
        {
            if (thePopoverController != null)
            {
                if (thePopoverController != this)
                {
                    GameObject.Destroy(this);
                }
            }
            else
            {
                thePopoverController = this;
            }
        }




        /******************************************************
         * FUNC - Setup
         * 
         *  Initialize Field variables (this overcomes an issue with
         *  MonoBehaviours not being able to have public variables set
         *  in the constructor.
         *  
         *****************************************************/
        public void Setup()
        {
            // Puts the controller idle and hides the close button.
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_NONE;
            this.PopoverGUICloseButton.SetActive(false);

        }




        /***************************************************
         * Function - Start
         * 
         * Purpose:
         *  Default function called when unity gives this class
         *  the "start processing" signal.
         *  
         **************************************************/
        void Start()
        {

        }





        /**************************************************
         * Function - Update
         * 
         *  Function run every frame. Used to process:
         *      1- Reveal of GUI popovers with controlled slide speed
         *      
         *************************************************/
        void Update()
        {
            // Drives both slides; with POPOVER_NONE or POPOVER_IS_SHOWN this does nothing.
            transitionPopoverAnimation();
        }




        /********************************************************
         * FUNC = transitionPopoverAnimation
         * 
         *  Purpose: Animate the reveal/hiding of the popover GUIs.
         *  
         *****************************************************/
        void transitionPopoverAnimation()
        {

            // The six reveal cases share one pattern: move the parent down by the frame's step,
            // clamp at 0, and on reaching 0 switch to POPOVER_IS_SHOWN before finishing the panel,
            // so the finish step runs only once.
            switch (this.popoverWindowState)
            {
                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_TERMS:
                    Debug.Log("POPOVER: Showing Browser Terms");
                    Vector3 tempPosition_BrowserTerms = PopoverGUIParent.transform.localPosition;
                    // Mathf.Max clamps at 0, so a long frame cannot push the panel past its
                    // resting place and the <= 0 test below always fires.
                    tempPosition_BrowserTerms.y = Mathf.Max(tempPosition_BrowserTerms.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_BrowserTerms;

                    if (tempPosition_BrowserTerms.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        // Browser reveals do not hide the current menu, unlike the my tattoos,
                        // account and reset reveals below.
                        this.PopoverShowBrowserTerms();
                    }

                    break;


                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_PURCHASETERMS:
                    Debug.Log("POPOVER: Showing Browser Purchase Terms");
                    Vector3 tempPosition_BrowserPurchaseTerms = PopoverGUIParent.transform.localPosition;
                    tempPosition_BrowserPurchaseTerms.y = Mathf.Max(tempPosition_BrowserPurchaseTerms.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_BrowserPurchaseTerms;

                    if (tempPosition_BrowserPurchaseTerms.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        this.PopoverShowBrowserPurchaseTerms();
                    }

                    break;

                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_PRIVACY:
                    Debug.Log("POPOVER: Showing Browser Privacy");
                    Vector3 tempPosition_BrowserPrivacy = PopoverGUIParent.transform.localPosition;
                    tempPosition_BrowserPrivacy.y = Mathf.Max(tempPosition_BrowserPrivacy.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_BrowserPrivacy;

                    if (tempPosition_BrowserPrivacy.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        this.PopoverShowBrowserPrivacy();
                    }

                    break;

                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_MYTATTOOS:
                    Debug.Log("POPOVER: Showing Tattoos");
                    Vector3 tempPosition_MyTattoos = PopoverGUIParent.transform.localPosition;
                    tempPosition_MyTattoos.y = Mathf.Max(tempPosition_MyTattoos.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_MyTattoos;

                    if (tempPosition_MyTattoos.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        // Hides the menu underneath only once the panel covers the screen;
                        // StartHidingPopover brings it back when hiding starts.
                        CanvasController.theCanvasController.disappearCurrentMenu();
                        // Rebuilds the tattoo list now, after the slide, rather than when the
                        // reveal begins.
                        this.PopoverShowMyTattoos();
                    }

                    break;

                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_ACCOUNT:
                    Debug.Log("POPOVER: Showing Account");
                    Vector3 tempPosition_Account = PopoverGUIParent.transform.localPosition;
                    tempPosition_Account.y = Mathf.Max(tempPosition_Account.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_Account;

                    if (tempPosition_Account.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        CanvasController.theCanvasController.disappearCurrentMenu();
                        this.PopoverShowAccount();
                    }

                    break;

                case POPOVER_WINDOW_STATES.POPOVER_REVEALING_PASSWORD_RESET:
                    Debug.Log("POPOVER: Showing Password Reset");
                    Vector3 tempPosition_PasswordReset = PopoverGUIParent.transform.localPosition;
                    tempPosition_PasswordReset.y = Mathf.Max(tempPosition_PasswordReset.y - Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), 0);
                    PopoverGUIParent.transform.localPosition = tempPosition_PasswordReset;

                    if (tempPosition_PasswordReset.y <= 0)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_IS_SHOWN;
                        CanvasController.theCanvasController.disappearCurrentMenu();
                        // PopoverShowPasswordReset was also called when this reveal started, so
                        // the email field and error label are cleared a second time here.
                        this.PopoverShowPasswordReset();
                    }
                    break;

                case POPOVER_WINDOW_STATES.POPOVER_HIDING:
                    Debug.Log("POPOVER: Hiding Popover");
                    Vector3 tempPositionHiding = PopoverGUIParent.transform.localPosition;
                    // Mathf.Min stops the upward slide exactly at OFFSCREENYPOSITION, so the >=
                    // test below always ends the hide.
                    tempPositionHiding.y = Mathf.Min(tempPositionHiding.y + Time.deltaTime * (OFFSCREENYPOSITION / 0.2f), OFFSCREENYPOSITION);
                    PopoverGUIParent.transform.localPosition = tempPositionHiding;

                    if (tempPositionHiding.y >= OFFSCREENYPOSITION)
                    {
                        this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_NONE;
                        // State is set to POPOVER_NONE first, so Update stops moving the parent
                        // once the panels are turned off.
                        this.hidePopovers();
                    }

                    break;

                default:
                    break;
            }
        }







        /*********************************************
         * FUNC - clearTextfields
         * 
         *  Empty contents of textfields for reappearing
         *  popovers on next open.
         *  
         *********************************************/
        private void clearTextfields()
        {
            // Empties only the reset email field, the three password fields and the three error
            // labels. The account fields keep their text, which PopoverShowAccount reloads from
            // the login token each time.
            InputField tempInput;

            tempInput = PopoverGUIPasswordReset_EmailTextfield.GetComponent<InputField>();
            tempInput.text = string.Empty;

            tempInput = PopoverGUIPassword_OldPassword.GetComponent<InputField>();
            tempInput.text = string.Empty;

            tempInput = PopoverGUIPassword_NewPassword.GetComponent<InputField>();
            tempInput.text = string.Empty;

            tempInput = this.PopoverGUIPassword_ConfirmPassword.GetComponent<InputField>();
            tempInput.text = string.Empty;

            // Error labels are only emptied here; their active flags are left as they are.
            this.PopoverGUIPasswordReset_Error.text = string.Empty;
            this.PopoverGUIPassword_Error.text = string.Empty;
            this.PopoverGUIAccount_Error.text = string.Empty;

        }




        /****************************************************
         * FUNC - hidePopovers
         * 
         *  Disable everything popover related. If a browser page is
         *  open, only the browser pages are closed.
         *      
         ***************************************************/
        public void hidePopovers()
        {
            // A browser page sits on top of the other panels, so if one is open only the browser
            // pages close and the panel underneath, the parent and the close button stay as they
            // are.
            if (PopoverGUIBrowser_Terms.activeSelf || PopoverGUIBrowser_Privacy.activeSelf || PopoverGUIBrowser_PurchaseTerms.activeSelf)
            {
                PopoverGUIBrowser_Terms.SetActive(false);
                PopoverGUIBrowser_Privacy.SetActive(false);
                PopoverGUIBrowser_PurchaseTerms.SetActive(false);
            }
            else
            {
                PopoverGUIMyTattoos.SetActive(false);
                PopoverGUIAccount.SetActive(false);
                PopoverGUIPassword.SetActive(false);
                // The parent is turned off but PopoverGUICanvas stays active.
                PopoverGUIParent.SetActive(false);
                PopoverGUIPasswordReset.SetActive(false);
                PopoverGUICloseButton.SetActive(false);

                // Runs only on the full close, so form input survives closing a browser page on
                // top of it.
                this.clearTextfields();
            }
        }




        /*************************************************
         * FUNC - activatePopoverParents
         * 
         *  Enable the Popover Canvas and Child Gameobjs (which
         *  are disabled on start).
         *  
         **********************************************/
        private void activatePopoverParents()
        {
            // Needed after any hidePopovers call, since hidePopovers can turn the parent off.
            this.PopoverGUICanvas.SetActive(true);
            this.PopoverGUIParent.SetActive(true);
        }



        /// <summary>
        /// Empties and hides the account and password error labels; the reset error label is not
        /// touched here.
        /// </summary>
        private void clearErrorMessages()
        {
            this.PopoverGUIAccount_Error.text = string.Empty;
            this.PopoverGUIAccount_Error.gameObject.SetActive(false);

            this.PopoverGUIPassword_Error.text = string.Empty;
            this.PopoverGUIPassword_Error.gameObject.SetActive(false);
        }





        /***********************************************
         * FUNC - Action_StartShowingPopoverMyTattoos
         * 
         *  Start the reveal animation to show the MyTattoos Popover.
         *  
         **********************************************/
        public void Action_StartShowingPopoverMyTattoos()
        {
            Debug.Log("POPOVER: Starting Showing Tattoos");
            // Reading into a Vector2 drops z, so writing it back also sets the parent's local z to
            // 0.
            Vector2 tempPosition_MyTattoos = PopoverGUIParent.transform.localPosition;
            tempPosition_MyTattoos.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_MyTattoos;

            // Closes what is open before the new panel is enabled; if a browser page is open,
            // hidePopovers only closes that page and other panels stay active.
            this.hidePopovers();
            this.activatePopoverParents();
            this.PopoverGUIMyTattoos.SetActive(true);
            // The state is set last; Update begins the slide on the next frame, with the parent
            // already off screen.
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_MYTATTOOS;
        }




        /***********************************************
         * FUNC - Action_StartShowingPopoverAccount
         * 
         *  Start the reveal animation to show the Account Popover.
         *  
         **********************************************/
        public void Action_StartShowingPopoverAccount()
        {
            Debug.Log("POPOVER: Starting Showing Account");
            Vector2 tempPosition_MyAccount = PopoverGUIParent.transform.localPosition;
            tempPosition_MyAccount.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_MyAccount;

            this.hidePopovers();
            this.activatePopoverParents();
            this.PopoverGUIAccount.SetActive(true);
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_ACCOUNT;
        }




        /******************************************************
         * FUNC - Action_StartShowingBrowserPurchaseTerms
         * 
         *****************************************************/
        public void Action_StartShowingBrowserPurchaseTerms()
        {
            Debug.Log("POPOVER: Starting Showing Browser Terms");
            Vector2 tempPosition_BrowserTerms = PopoverGUIParent.transform.localPosition;
            tempPosition_BrowserTerms.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_BrowserTerms;
                 
            // Browser starters skip hidePopovers, so any panel below stays active and slides in
            // again with the parent from off screen.
            this.activatePopoverParents();
            this.PopoverGUIBrowser_PurchaseTerms.SetActive(true);
            // Turns on the single purchase terms page and gives focus to a button before the slide
            // begins.
            this.PopoverBrowserShowPurchaseTermsPage1();
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_PURCHASETERMS;
        }




        /***********************************************
         * FUNC - Action_StartShowingBrowserTerms
         * 
         *  Start the reveal animation to show the Terms browser.
         *  
         **********************************************/
        public void Action_StartShowingBrowserTerms()
        {
            Debug.Log("POPOVER: Starting Showing Browser Terms");
            Vector2 tempPosition_BrowserTerms = PopoverGUIParent.transform.localPosition;
            tempPosition_BrowserTerms.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_BrowserTerms;

            // Activates the parents before the page, so the page is visible as soon as the slide
            // starts.
            this.activatePopoverParents();
            this.PopoverGUIBrowser_Terms.SetActive(true);
            // Opens on page 1 every time, whatever page was shown before.
            this.PopoverBrowserShowTermsPage1();
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_TERMS;
        }




        /***********************************************
         * FUNC - Action_StartShowingBrowserPrivacy
         * 
         *  Start the reveal animation to show the Privacy browser.
         *  
         **********************************************/
        public void Action_StartShowingBrowserPrivacy()
        {
            Debug.Log("POPOVER: Starting Showing Browser Privacy");
            Vector2 tempPosition_Privacy = PopoverGUIParent.transform.localPosition;
            tempPosition_Privacy.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_Privacy;

            this.activatePopoverParents();
            this.PopoverGUIBrowser_Privacy.SetActive(true);
            this.PopoverBrowserShowPrivacyPage1();
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_BROWSER_PRIVACY;
        }




        /************************************************
         * FUNC - Action_StartShowingPopoverPasswordReset
         * 
         *  Start the reveal animation to show the Password Reset Popover.
         *  
         ***********************************************/
        public void Action_StartShowingPopoverPasswordReset()
        {
            Debug.Log("POPOVER: Starting Showing Password Reset");
            Vector2 tempPosition_PasswordReset = PopoverGUIParent.transform.localPosition;
            tempPosition_PasswordReset.y = OFFSCREENYPOSITION;
            PopoverGUIParent.transform.localPosition = tempPosition_PasswordReset;

            // Unlike the my tattoos and account starters, this one does not call hidePopovers
            // directly; PopoverShowPasswordReset on the next line does it and then re-enables the
            // parents.
            this.activatePopoverParents();
            this.PopoverGUIPasswordReset.SetActive(true);
            this.PopoverShowPasswordReset();
            // Set after PopoverShowPasswordReset, whose hidePopovers call does not touch the
            // state.
            this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_REVEALING_PASSWORD_RESET;
        }








        /// <summary>
        /// Each page method leaves exactly one page of its set active and selects the matching
        /// button so keyboard or controller focus follows the page.
        /// </summary>
        public void PopoverBrowserShowPrivacyPage1()
        {
            // show privacy page 1 - hide everything else
            this.PopoverBrowserPrivacyPage1.SetActive(true);
            this.PopoverBrowserPrivacyPage2.SetActive(false);
            this.PopoverBrowserPrivacyPage3.SetActive(false);

            // configure default next page and focus
            this.PopoverBrowserPrivacyButton1.Select();
        }

        public void PopoverBrowserShowPrivacyPage2()
        {
            // show privacy page 2 - hide everything else
            this.PopoverBrowserPrivacyPage1.SetActive(false);
            this.PopoverBrowserPrivacyPage2.SetActive(true);
            this.PopoverBrowserPrivacyPage3.SetActive(false);

            // configure default next page and focus
            this.PopoverBrowserPrivacyButton2.Select();
        }

        public void PopoverBrowserShowPrivacyPage3()
        {
            // show privacy page 3 - hide everything else
            this.PopoverBrowserPrivacyPage1.SetActive(false);
            this.PopoverBrowserPrivacyPage2.SetActive(false);
            this.PopoverBrowserPrivacyPage3.SetActive(true);

            // configure default next page and focus
            this.PopoverBrowserPrivacyButton3.Select();
        }



        /// <summary>
        /// The purchase terms browser has one page, so nothing else is hidden here.
        /// </summary>
        public void PopoverBrowserShowPurchaseTermsPage1()
        {
            this.PopoverBrowserPurchaseTermsPage1.SetActive(true);
            this.PopoverBrowserTermsButton1.Select();
        }

        /// <summary>
        /// Same pattern as the privacy pages: exactly one of the four terms pages is active
        /// afterwards.
        /// </summary>
        public void PopoverBrowserShowTermsPage1()
        {
            // show terms page 1 - hide everything else
            this.PopoverBrowserTermsPage1.SetActive(true);
            this.PopoverBrowserTermsPage2.SetActive(false);
            this.PopoverBrowserTermsPage3.SetActive(false);
            this.PopoverBrowserTermsPage4.SetActive(false);

            // configure default next page and focus
            this.PopoverBrowserTermsButton1.Select();
        }

        public void PopoverBrowserShowTermsPage2()
        {
            // show terms page 2 - hide everything else
            this.PopoverBrowserTermsPage1.SetActive(false);
            this.PopoverBrowserTermsPage2.SetActive(true);
            this.PopoverBrowserTermsPage3.SetActive(false);
            this.PopoverBrowserTermsPage4.SetActive(false);

            // configure default next page and focus
            this.PopoverBrowserTermsButton2.Select();
        }

        public void PopoverBrowserShowTermsPage3()
        {
            // show terms page 3 - hide everything else
            this.PopoverBrowserTermsPage1.SetActive(false);
            this.PopoverBrowserTermsPage2.SetActive(false);
            this.PopoverBrowserTermsPage3.SetActive(true);
            this.PopoverBrowserTermsPage4.SetActive(false);

            // configure default next page and focus
            this.PopoverBrowserTermsButton3.Select();
        }

        public void PopoverBrowserShowTermsPage4()
        {
            // show terms page 4 - hide everything else
            this.PopoverBrowserTermsPage1.SetActive(false);
            this.PopoverBrowserTermsPage2.SetActive(false);
            this.PopoverBrowserTermsPage3.SetActive(false);
            this.PopoverBrowserTermsPage4.SetActive(true);

            // configure default next page and focus
            this.PopoverBrowserTermsButton4.Select();
        }




        /*****************************************************
         * FUNC - Action_StartHidingPopover
         * 
         *  Initialize the Popover Hide transition.
         *  
         ****************************************************/
        public void Action_StartHidingPopover()
        {
            // Public entry for UI buttons; Action_PasswordReset calls the private method directly.
            this.StartHidingPopover();
        }




        /*******************************************************
         * FUNC - StartHidingPopover
         * 
         *  Actual implementation of the hide operation. Open browser
         *  pages are closed directly; otherwise the popover slides away.
         * 
         ******************************************************/
        private void StartHidingPopover()
        {
            // Terms and privacy leave the close button on only for a popover underneath. The
            // purchase terms branch leaves it as it was. Closing a browser page skips the slide
            // and the menu reappearance.
            if (PopoverGUIBrowser_Terms.activeSelf || PopoverGUIBrowser_Privacy.activeSelf)
            {
                // All three pages are turned off even though only terms or privacy was found open.
                PopoverGUIBrowser_Terms.SetActive(false);
                PopoverGUIBrowser_Privacy.SetActive(false);
                PopoverGUIBrowser_PurchaseTerms.SetActive(false);
                // Close button stays on only if a non-browser panel is still open underneath; with
                // none open it turns off.
                this.PopoverGUICloseButton.SetActive(PopoverGUIMyTattoos.activeSelf || PopoverGUIAccount.activeSelf || PopoverGUIPassword.activeSelf || PopoverGUIPasswordReset.activeSelf);
            }
            else if (PopoverGUIBrowser_PurchaseTerms.activeSelf)
            {
                // Purchase terms closes directly too, with no slide and no menu reappearance.
                PopoverGUIBrowser_Terms.SetActive(false);
                PopoverGUIBrowser_Privacy.SetActive(false);
                PopoverGUIBrowser_PurchaseTerms.SetActive(false);
            }
            else
            {
                Debug.Log("POPOVER: Starting Hiding Popover");
                // The hidden menu comes back when the slide starts, so it shows while the popover
                // moves away.
                CanvasController.theCanvasController.reappearCurrentMenu();
                // transitionPopoverAnimation does the slide and calls hidePopovers when the parent
                // reaches OFFSCREENYPOSITION.
                this.popoverWindowState = POPOVER_WINDOW_STATES.POPOVER_HIDING;
            }

        }


        /// <summary>
        /// The page was already turned on when the reveal started; setting it again on arrival
        /// leaves it active.
        /// </summary>
        private void PopoverShowBrowserPurchaseTerms()
        {
            this.PopoverGUIBrowser_PurchaseTerms.SetActive(true);
        }

        private void PopoverShowBrowserTerms()
        {
            this.PopoverGUIBrowser_Terms.SetActive(true);
        }


        private void PopoverShowBrowserPrivacy()
        {
            this.PopoverGUIBrowser_Privacy.SetActive(true);
        }



        /**********************************************
         * FUNC - PopoverShowMyTattoos
         * 
         *  Turn on the MyTattoo GUIs.
         *  
         *********************************************/
        private void PopoverShowMyTattoos()
        {
            // Called on arrival of the my tattoos slide.
            Debug.Log("POPOVER: ShowMyTattoos");

            // Clears any panel left open, then turns the parents back on, since hidePopovers may
            // have turned the parent off.
            this.hidePopovers();
            this.activatePopoverParents();

            PopoverGUIMyTattoos.SetActive(true);
            PopoverGUICloseButton.SetActive(true);

            // A new list row is made for each active marker every time the panel opens. Rows from
            // earlier opens are removed first. An empty list gives an empty scroll view.
            for (int i = this.PopoverGUIMyTattoos_ScrollViewContent.transform.childCount - 1; i >= 0; i--)
                GameObject.Destroy(this.PopoverGUIMyTattoos_ScrollViewContent.transform.GetChild(i).gameObject);
            // Asks the tattoo engine for the current markers each time, so the list reflects the
            // latest state at open.
            List<MarkerToken> tokens = TattooEngine.theTattooEngine.getActiveMarkers();

            // create a dynamic gameobject list of my tattoos
            foreach (MarkerToken token in tokens)
            {
                // The list item object is a template; each row is a clone and the template itself
                // is left unchanged.
                GameObject obj = GameObject.Instantiate(this.PopoverGUIMyTattoos_ListItemObject);
                obj.transform.SetParent(this.PopoverGUIMyTattoos_ScrollViewContent.transform);

                Text temp = obj.GetComponentInChildren<Text>();
                // The row label takes the marker's name from the first Text found in the clone's
                // children.
                temp.text = token.name;

                // Rows are activated explicitly after their label is set.
                obj.SetActive(true);
            }


        }




        /************************************************
         * FUNC - PopoverShowPasswordReset
         * 
         *  Display the password reset GUI and make sure that the 
         *  error message is hidden.
         *  
         ***********************************************/
        private void PopoverShowPasswordReset()
        {
            Debug.Log("POPOVER: Show Password Reset");
            // The email field is emptied before hidePopovers, which also empties it through
            // clearTextfields.
            InputField input = PopoverGUIPasswordReset_EmailTextfield.GetComponent<InputField>();
            input.text = string.Empty;

            this.hidePopovers();
            this.activatePopoverParents();
            this.PopoverGUIPasswordReset.SetActive(true);
            // Close button is turned on after hidePopovers, which may have turned it off.
            this.PopoverGUICloseButton.SetActive(true);

            // Null hides the error label and blanks it.
            this.PopoverShowPasswordResetError(null);
        }



        /// <summary>
        /// Null or empty input hides the label and blanks its text; any other text is shown.
        /// </summary>
        private void PopoverShowPasswordResetError(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                this.PopoverGUIPasswordReset_Error.gameObject.SetActive(false);
                this.PopoverGUIPasswordReset_Error.text = string.Empty;
            }
            else
            {
                this.PopoverGUIPasswordReset_Error.gameObject.SetActive(true);
                this.PopoverGUIPasswordReset_Error.text = error;
            }
        }




        /**********************************************
         * FUNC - PopoverShowAccount
         * 
         *  Show the account settings GUIs.
         *  
         *********************************************/
        private void PopoverShowAccount()
        {
            Debug.Log("POPOVER: Show Account");
            // load in the account details

            LoginToken token = UserController.theUserController.getLoginToken();

            // Fields are filled from the login token before hidePopovers; clearTextfields does not
            // touch the account fields, so these values survive.
            InputField input = PopoverGUIAccount_Email.GetComponent<InputField>();
            input.text = token.email;

            input = PopoverGUIAccount_LastName.GetComponent<InputField>();
            input.text = token.last_name;

            input = PopoverGUIAccount_FirstName.GetComponent<InputField>();
            input.text = token.first_name;

            this.hidePopovers();
            this.activatePopoverParents();
            this.PopoverGUICloseButton.SetActive(true);
            this.PopoverGUIAccount.SetActive(true);
            // Hides any account error left from an earlier update attempt.
            this.PopoverShowAccountError(null);
        }


        /// <summary>
        /// Public so code outside this class can report an account update result; null or empty
        /// hides the label, any other text is shown.
        /// </summary>
        public void PopoverShowAccountError(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                this.PopoverGUIAccount_Error.gameObject.SetActive(false);
                this.PopoverGUIAccount_Error.text = string.Empty;
            }
            else
            {
                this.PopoverGUIAccount_Error.text = error;
                this.PopoverGUIAccount_Error.gameObject.SetActive(true);
            }
        }


        /// <summary>
        /// Shows the account panel at once with no slide and no state change; the parent keeps its
        /// current position.
        /// </summary>
        public void Action_ShowAccountSettings()
        {
            this.PopoverShowAccount();
        }


        /// <summary>
        /// Same rule as the other error helpers: null or empty hides and blanks the label, other
        /// text shows it.
        /// </summary>
        public void PopoverShowPasswordError(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                this.PopoverGUIPassword_Error.gameObject.SetActive(false);
                this.PopoverGUIPassword_Error.text = string.Empty;
            }
            else
            {
                this.PopoverGUIPassword_Error.text = error;
                this.PopoverGUIPassword_Error.gameObject.SetActive(true);
            }
        }



        /// <summary>
        /// Switches to the password panel at once with no slide; hidePopovers empties the password
        /// fields first, and the error label starts hidden.
        /// </summary>
        public void Action_ShowPasswordUpdate()
        {
            this.hidePopovers();
            this.activatePopoverParents();
            this.PopoverGUICloseButton.SetActive(true);
            this.PopoverGUIPassword.SetActive(true);
            this.PopoverShowPasswordError(null);
        }




        /***********************************************
         * FUNC - Action_UpdateAccountSettings
         * 
         *  Pull GUI data to update the Account Settings on the server
         *      - includes email, first and last name
         *      
         **********************************************/
        public void Action_UpdateAccountSettings()
        {
            // Reads the three account fields as typed; no checks are made here before they are
            // passed on.
            InputField input = PopoverGUIAccount_Email.GetComponent<InputField>();
            string new_email = input.text;

            input = PopoverGUIAccount_FirstName.GetComponent<InputField>();
            string new_first_name = input.text;

            input = PopoverGUIAccount_LastName.GetComponent<InputField>();
            string new_last_name = input.text;

            // The token takes the new values from the server's answer (Phone.updateUserRequest).
            LoginEngine.theLoginEngine.updateAccount(new_email, new_first_name, new_last_name);
        }




        /***********************************************
         * FUNC - Action_PasswordUpdate
         * 
         *  Pull data from the configured GUI element to update
         *  the user's password (with token and server).
         *  
         **********************************************/
        public void Action_PasswordUpdate()
        {
            // The old, new and confirmation passwords are read before any check, so all three are
            // taken from the same moment.
            InputField input = PopoverGUIPassword_OldPassword.GetComponent<InputField>();
            string old_password = input.text;
       
            input = PopoverGUIPassword_NewPassword.GetComponent<InputField>();
            string new_password = input.text;

            input = this.PopoverGUIPassword_ConfirmPassword.GetComponent<InputField>();
            string password_confirm = input.text;

            // Checks run in order: old password, then length, then match, and only the first
            // failure is reported.
            if( LoginEngine.theLoginEngine.checkPassword( old_password ) == true)
            {
                // Lengths of 4 or fewer fail: "abcd" gives the error, while "abcde" goes on to the
                // match check.
                if( (new_password == null) || (new_password.Length <= 4) )
                {
                    this.PopoverShowPasswordError("Invalid Password. Must be at least 5 characters long.");
                }
                else if (new_password == password_confirm)
                {
                    // The locally held token gets the new password before the server update is
                    // sent.
                    LoginToken token = UserController.theUserController.getLoginToken();
                    token.password = new_password;

                    UserController.theUserController.setLoginToken(token);


                    // Called only after the old password, length and confirmation checks all pass.
                    LoginEngine.theLoginEngine.updatePassword(new_password);
                }
                else
                {
                    this.PopoverShowPasswordError("Password and Confirmation don't match.");
                }
            }
            else
            {
                // Shown when checkPassword rejects the old password; the new-password fields are
                // not checked then.
                this.PopoverShowPasswordError("Incorrect Password");
            }

        }




        /************************************************
         * FUNC - Action_PasswordReset
         * 
         *  Kick off the password reset send phone action
         *  unless the email address is not valid.
         *  
         ***********************************************/
        public void Action_PasswordReset()
        {
            // Clears any earlier reset error before the new attempt is checked.
            this.PopoverShowPasswordResetError(null);

            InputField input = PopoverGUIPasswordReset_EmailTextfield.GetComponent<InputField>();
            string email = input.text;

            // isValidEmail is a string extension; only an address that passes it is sent.
            if( email.isValidEmail() == true)
            {
                // The reset request runs as a coroutine on this component, spread over frames, and
                // the popover does not wait for its result.
                StartCoroutine(Phone.thePhone.sendPasswordReset(email));
                // Hides at once: with no browser page open this starts the slide away and brings
                // the menu back.
                this.StartHidingPopover();
            }
            else
            {
                // The panel stays open so the address can be corrected.
                this.PopoverShowPasswordResetError("Invalid Email Address");
            }
        }

    }
}
