/*
 * Shows web pages inside the app through one UniWebView that covers the screen and stays hidden
 * until needed. Start creates the view, routes messages sent by page content to the handlers here,
 * and preloads the dashboard without showing it. Portal pages load from a base address plus a page
 * name. The RSS feature view instead downloads an HTML template once, fills its placeholders from
 * the current item, writes the result to feature.html and loads that file. While a page is being
 * shown, tracking is paused and a busy spinner is up, and both are undone when loading ends or the
 * view closes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using UnityEngine;
using UnityEngine.UI;
using britevex;
using britevex.types;

namespace britevex.canvas {
    public class WebViewController : MonoBehaviour {

        public GameObject webViewGameObject;
        private UniWebView webView;
        private List<RSSContentItem> RSSContentList;
        /// <summary>
        /// Static, so the index is shared by every instance. It is wrapped back into range before
        /// each use.
        /// </summary>
        static int RSSContentCurrentItem = 0;

        const string TAG = "UniWebView: WebViewController: ";
        const string htmlImageDefault1 = "images/app-video-default.jpg";
        const string htmlImageDefault2 = "images/app-video-default2.jpg";
        const string htmlImageDefault3 = "images/app-video-default3.jpg";
        /// <summary>
        /// The image and video templates wrap an escaped URL into an img tag or an iframe that
        /// replaces the image placeholder.
        /// </summary>
        const string htmlImageTemplateStart = @"<img src=""";
        const string htmlImageTemplateEnd = @""" />";
        const string htmlVideoTemplateStart = @"<iframe src=""";
        const string htmlVideoTemplateEnd = @"""></iframe>";
        /// <summary>
        /// The four markers below are HTML comments in the downloaded template. A marker left
        /// unreplaced stays as a comment and renders nothing.
        /// </summary>
        const string replaceTitleText = "<!--REPLACETITLE-->";
        const string replaceDescriptionText = "<!--REPLACETEXT-->";
        const string replaceImageText = "<!--REPLACEIMAGE-->";
        const string replaceLinkText = "<!--REPLACELINK-->";    

        /// <summary>
        /// Public, so it can be set on the component. The template downloaded from here is kept
        /// after the first success.
        /// </summary>
        public string htmlFullPathPortal = "https://portal.app-site.example/home.html";
        const string htmlFullPathDemo = "https://www.app-site.example/demo";
        
        const string htmlDashboard = "mobile-dashboard";
        const string htmlFAQ = "faq";
        const string htmlSupport = "support";
        const string htmlFeature = "feature.html";

        const string htmlArtistList = "artist-directory";
        const string htmlAccount = "account-settings";
        const string htmlNewTattoo = "new-soundwave";
        const string htmlMyTattoos = "my-tattoos";
        const string htmlTermsAndConditions = "terms-and-conditions";
        const string htmlSoundwaveTerms = "soundwave-terms";
        const string htmlPrivacyPolicy = "privacy-policy";

        /// <summary>
        /// Appended as the query string of every portal page URL.
        /// </summary>
        const string htmlParamString = "inapp=true";
        private static string htmlTemplateHomepagePath = null;
        
        public static WebViewController theWebViewController;

        /// <summary>
        /// Holds the name of the page currently in the view. A repeat request for the same name is
        /// shown without reloading. A page error clears it so the next request reloads. The RSS
        /// view sets it to feature.html, so the next portal request always reloads.
        /// </summary>
        private string loadedPage;
        /// <summary>
        /// Keeps the downloaded template after the first success. It is reset to null on failure,
        /// so the next RSS view retries the download.
        /// </summary>
        private WWW wwwPortalRequest;

        public WebViewController() {}

        /// <summary>
        /// Removes only this duplicate component, not its GameObject.
        /// </summary>
        void Awake() {
            if (theWebViewController == null) {
                theWebViewController = this;
            } else if (theWebViewController != this) {
               Destroy(this);
            }
        }
	
	    void Start () {
		    /*
		     * Init webview and webview features
		     */	    
            webViewGameObject = new GameObject("UniWebView");
		    webView = webViewGameObject.AddComponent<UniWebView>();
		    // The frame is fixed to the screen size at startup.
		    webView.Frame = new Rect(0, 0, Screen.width, Screen.height);
		    webView.Hide();
            
            // Page content sends messages whose Path selects an action. Unknown paths are ignored.
            // For "goto", the view closes first, and a non-empty url argument is then passed to
            // CanvasController.
            webView.OnMessageReceived += (view, message) => {
                if (message.Path.Equals("close")) {
                    CloseWebView();
                } else if (message.Path.Equals("reload")) {
                    ShowHomePageWithCurrentItem();
                } else if (message.Path.Equals("back")) {
                    RSSContentGoToPrevious();
                } else if (message.Path.Equals("forward")) {
                    RSSContentGoToNext();
                } else if (message.Path.Equals("goto")) {
                    CloseWebView();
                    string url = message.Args["url"];
                    if (!string.IsNullOrEmpty(url)) {
                        CanvasController.theCanvasController.Action_GotoURL(url);
                    }
                }
            };

		    // Loads the dashboard with show false, so nothing is paused or displayed. loadedPage
		    // then matches, and a later Action_OpenHome shows it without reloading.
		    StartCoroutine(coShowWebView(htmlDashboard, false));

        }

        /// <summary>
        /// Resumes tracking and slides the view out to the top edge over 0.3 seconds.
        /// </summary>
        void CloseWebView() {
            TattooEngine.theTattooEngine.UnpauseTracking();
            webView.Hide(false, UniWebViewTransitionEdge.Top, 0.3f);
        }

        void ShowRSSView(RSSContentItem item) {
            StartCoroutine(coShowRSSView(item));
        }

        /// <summary>
        /// With no items, the view is still built from the default item that
        /// RSSContentGetCurrentItem returned.
        /// </summary>
        void ShowHomePageWithCurrentItem() {
            RSSContentItem targetItem;
            if (RSSContentGetCurrentItem(out targetItem)) {
                Debug.Log("RSS Content Item Found");
                ShowRSSView(targetItem);
            } else {
                Debug.Log("No Current RSS Content Items");
                ShowRSSView(targetItem);
            }
        }

        /// <summary>
        /// Commas in HtmlDescription become newlines, so "a,b" becomes "a\nb".
        /// </summary>
        public void RSSContentAddItem(RSSContentItem item) {
            if (RSSContentList == null) {
                RSSContentList = new List<RSSContentItem>();
            }
            RSSContentList.Add(item);

            if (item.HtmlDescription != null) {
                item.HtmlDescription = item.HtmlDescription.Replace(",", "\n");
            }
        }

        /// <summary>
        /// Wraps the index before reading. With 3 items, index 3 becomes 0 and index -1 becomes 2.
        /// An empty or missing list returns false with a newly constructed item.
        /// </summary>
        bool RSSContentGetCurrentItem(out RSSContentItem returnitem) {
            returnitem = new RSSContentItem();

            if (RSSContentList == null || RSSContentList.Count == 0) {
                return false;                
            }

            if (RSSContentCurrentItem >= RSSContentList.Count) {
                RSSContentCurrentItem = 0;
            }

            if (RSSContentCurrentItem < 0) {
                RSSContentCurrentItem = RSSContentList.Count - 1;
            }

            returnitem = RSSContentList[RSSContentCurrentItem];        
            return true;
        }

        /// <summary>
        /// With 3 items, index 2 steps to 3 and wraps to 0. An empty list sets the index to 0, and
        /// the default item is shown.
        /// </summary>
        void RSSContentGoToNext() {
            if (RSSContentList != null) {
                RSSContentCurrentItem = RSSContentCurrentItem + 1;

                if (RSSContentCurrentItem >= RSSContentList.Count) {
                    RSSContentCurrentItem = 0;
                }

                ShowHomePageWithCurrentItem();
            }
        }

        /// <summary>
        /// With an empty list the index becomes -1. RSSContentGetCurrentItem returns false before
        /// using it, and it wraps to the last item once items exist.
        /// </summary>
        void RSSContentGoToPrevious() {
            if (RSSContentList != null) {
                RSSContentCurrentItem = RSSContentCurrentItem - 1;

                if (RSSContentCurrentItem < 0) {
                    RSSContentCurrentItem = RSSContentList.Count - 1;
                }

                ShowHomePageWithCurrentItem();
            }
        }
	    
	    public void Action_OpenRSSPortal() {
		    Debug.Log(TAG + "Opening Web Page: Rss Feed");
            ShowHomePageWithCurrentItem();
	    }


	    public void Action_OpenHome () {	    
		    Debug.Log(TAG + "Opening Web Page: Dashboard");
		    StartCoroutine(coShowWebView(htmlDashboard));
	    }

	    public void Action_OpenFAQ () {
		    Debug.Log(TAG + "Opening Web Page: FAQ");
		    StartCoroutine(coShowWebView(htmlFAQ));
	    }

        public void Action_OpenSupport () {
            Debug.Log(TAG + "Opening Web Page: FAQ");
            StartCoroutine(coShowWebView(htmlSupport));
        }

	    public void Action_OpenArtistDirectory () {	    
		    Debug.Log(TAG + "Opening Web Page: Artist Directory");
		    StartCoroutine(coShowWebView(htmlArtistList));
	    }

	    public void Action_OpenNewTattoo () {	    
		    Debug.Log(TAG + "Opening Web Page: New Tattoo");
		    StartCoroutine(coShowWebView(htmlNewTattoo));
	    }

	    public void Action_OpenMyTattoos () {	    
		    Debug.Log(TAG + "Opening Web Page: My Tattoos");
		    StartCoroutine(coShowWebView(htmlMyTattoos));
	    }

	    public void Action_OpenAccount () {	    
		    Debug.Log(TAG + "Opening Web Page: Account");
		    StartCoroutine(coShowWebView(htmlAccount));
	    }

	    public void Action_OpenTerms () {	    
		    Debug.Log(TAG + "Opening Web Page: Terms & Condish");
		    StartCoroutine(coShowWebView(htmlTermsAndConditions));
	    }

	    public void Action_OpenPrivacy () {	    
		    Debug.Log(TAG + "Opening Web Page: Privacy Policy");
		    StartCoroutine(coShowWebView(htmlPrivacyPolicy));
	    }
	    
	    public void Action_OpenPurchaseTerms () {	    
		    Debug.Log(TAG + "Opening Web Page: Purchase Terms");
		    StartCoroutine(coShowWebView(htmlSoundwaveTerms));
	    }
	    	    	    
	    /// <summary>
	    /// Everything runs before the final yield break, so this behaves like a plain method
	    /// started as a coroutine. A repeat of the loaded page is shown at once, even when show is
	    /// false. Any other page clears cookies and cache, then loads
	    /// &lt;base&gt;/&lt;page&gt;?inapp=true, for example &lt;base&gt;/faq?inapp=true.
	    /// </summary>
	    IEnumerator coShowWebView(string pagename, bool show = true) {
		    try {
                if (show) {
                    CanvasController.theCanvasController.showSpinningBusySignal();
                    TattooEngine.theTattooEngine.PauseTracking();
                }

			    if (loadedPage == pagename) {
				    CanvasController.theCanvasController.hideSpinningBusySignal();
                    TattooEngine.theTattooEngine.UnpauseTracking();
				    webView.Show();
			    } else {
				    loadedPage = pagename;
				    UniWebView.ClearCookies();
				    webView.CleanCache();
					
				    Debug.Log(TAG + "getting login token");
				    
				    Debug.Log(TAG + "setting header field");

				    string urlString = Globals.HtmlBaseAddress + "/" + pagename + "?" + htmlParamString;
				    Debug.Log(TAG + "Loading URL=" + urlString);
				    webView.Load(urlString,false);
				
				    // Only requests with show true drop the spinner, resume tracking and reveal
				    // the view once loading finishes.
				    webView.OnPageFinished +=  (view, statusCode, url) => {
					    Debug.Log(TAG + "Open Web Page Finished, status: " + statusCode.ToString());
                        if (show) {
                            CanvasController.theCanvasController.hideSpinningBusySignal();
                            TattooEngine.theTattooEngine.UnpauseTracking();
                            webView.Show();
                        }
				    };
				
				    // Clearing loadedPage makes the next request for this page load it again
				    // instead of showing the failed view.
				    webView.OnPageErrorReceived +=  (view, error, message) => {
					    Debug.Log(TAG + "Open Web Page Error: " + error.ToString() + " " + message);
					    loadedPage = null;

                        if (show) {
                            CanvasController.theCanvasController.hideSpinningBusySignal();
                            CloseWebView();
                        }					    
				    };
				
				    // Returning false stops UniWebView from closing itself. The view is only
				    // hidden and kept for reuse.
				    webView.OnShouldClose +=  (webView) => {
					    CloseWebView();
					    CanvasController.theCanvasController.hideSpinningBusySignal();
                        TattooEngine.theTattooEngine.UnpauseTracking();
					    webView.Hide();
					    return false;
				    };
			    }
		    } catch(System.Exception e) {
			    // Any exception while setting up the load ends here. Visible requests then close
			    // the view and show "Failed To Load".
			    Debug.Log(TAG + "Open Web Page Failed: " + e.Message);
			    if (show) {
                    CloseWebView();
                    GuiButtonController.theGuiButtonController.showFadingMessage("Failed To Load");
                    CanvasController.theCanvasController.hideSpinningBusySignal();
                    TattooEngine.theTattooEngine.UnpauseTracking();
			    }
		    } finally {
			    Debug.Log(TAG + "Open Web Page End");
		    }
		
		    yield break;
	    }

	    IEnumerator coShowRSSView(RSSContentItem item) {
		    CanvasController.theCanvasController.showSpinningBusySignal();
            TattooEngine.theTattooEngine.PauseTracking();
	    
		    // The template is downloaded only while no earlier download has succeeded. Later calls
		    // reuse its text.
		    if (wwwPortalRequest == null) {
			    if (htmlTemplateHomepagePath == null) {
				    htmlTemplateHomepagePath = Application.streamingAssetsPath;
			    }
		     
			    wwwPortalRequest = new WWW(htmlFullPathPortal);
			    
			    // The spinner stays up and tracking stays paused while this waits.
			    yield return wwwPortalRequest;
			    
			    if (wwwPortalRequest.error != null) {
                    CanvasController.theCanvasController.hideSpinningBusySignal();
                    TattooEngine.theTattooEngine.UnpauseTracking();
                    GuiButtonController.theGuiButtonController.showFadingMessage("Failed to Load");
				    Debug.Log("coShowWebView: Unable to Load web view");
				    wwwPortalRequest = null;
				    yield break;
			    } 
		    }

		    try {
			    
			    // The file is written before Load is called, so the view reads the freshly filled
			    // page.
			    CreatePortalFile(item, wwwPortalRequest.text);
			    string urlString = UniWebViewHelper.PersistentDataURLForPath(htmlFeature);
			    loadedPage = htmlFeature;
			    webView.Load(urlString, false);
				webView.Show();
			    
	            webView.OnPageFinished +=  (view, statusCode, url) => {
		            CanvasController.theCanvasController.hideSpinningBusySignal();
	            };	            
			    
		    } catch {
		        CloseWebView();
                GuiButtonController.theGuiButtonController.showFadingMessage("Failed To Load");
                CanvasController.theCanvasController.hideSpinningBusySignal();
		    }
	    }
	    
	    /// <summary>
	    /// The title is escaped. The description goes in unchanged, with HtmlDescription preferred
	    /// over Description, so any markup in it is kept. A null title gives "No Featured Items"
	    /// plus a fixed support paragraph. A video wins over an image. With neither, one of three
	    /// default images is picked at random.
	    /// </summary>
	    static void CreatePortalFile(RSSContentItem item, string textFromWWW) {	
		    if (item.Title != null) {
			    textFromWWW = textFromWWW.Replace(replaceTitleText, SecurityElement.Escape(item.Title));
			    if (item.HtmlDescription != null) {
				    textFromWWW = textFromWWW.Replace(replaceDescriptionText, item.HtmlDescription);
			    } else if (item.Description != null) {
				    textFromWWW = textFromWWW.Replace(replaceDescriptionText, item.Description);
			    }
		    } else {
				textFromWWW = textFromWWW.Replace(replaceTitleText, "No Featured Items");
				textFromWWW = textFromWWW.Replace(replaceDescriptionText, "<p>Visit <a href=\"http://app-site.example\" >app-site.example</a> for news and support!");
		    }
		    
		    if (item.Video != null && item.Video.Length > 0) {
			    textFromWWW = textFromWWW.Replace(replaceImageText, htmlVideoTemplateStart + SecurityElement.Escape(item.Video) + htmlVideoTemplateEnd);
		    } else if (item.Image != null && item.Image.Length > 0) {
			    textFromWWW = textFromWWW.Replace(replaceImageText, htmlImageTemplateStart + SecurityElement.Escape(item.Image) + htmlImageTemplateEnd);
		    } else {
			    // The int overload excludes the upper bound, so this yields 0, 1 or 2.
			    int randomDefaultImage = UnityEngine.Random.Range(0, 3);			
			    
			    switch(randomDefaultImage) {
				    case 0: {
					    textFromWWW = textFromWWW.Replace(replaceImageText, htmlImageTemplateStart + Globals.HtmlBaseAddress + "/" + htmlImageDefault1 + htmlImageTemplateEnd);
					    break;
				    }
				    case 1: {
					    textFromWWW = textFromWWW.Replace(replaceImageText, htmlImageTemplateStart + Globals.HtmlBaseAddress + "/" + htmlImageDefault2 + htmlImageTemplateEnd);
					    break;
				    }
				    case 2: 
				    default: {
					    textFromWWW = textFromWWW.Replace(replaceImageText, htmlImageTemplateStart + Globals.HtmlBaseAddress + "/" + htmlImageDefault3 + htmlImageTemplateEnd);
					    break;
				    }
			    }
		    }
		    
		    if (item.Link != null && item.Link.Length > 0) {
			    // The escaped link fills both the href and the visible text. With no link, the
			    // placeholder stays as an invisible comment.
			    string encodedLink = SecurityElement.Escape(item.Link);
			    textFromWWW = textFromWWW.Replace(replaceLinkText, "<p><a href='" + encodedLink + "'>" + encodedLink + "</a></p>");
		    }
		    
		    byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(textFromWWW);
		    
		    // This is the same feature.html name that coShowRSSView loads through the persistent
		    // data URL.
		    string path = Application.persistentDataPath + "/" + htmlFeature;

		    // File.Create truncates any earlier feature.html, so every call fully replaces the
		    // page.
		    FileStream stream = File.Create(path);
		    stream.Write(textBytes, 0, textBytes.Length);
		    stream.Close();
	    }
    }
    
}
