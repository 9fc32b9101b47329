/*
 * Runs the app's backend calls over Unity's WWW: a version check, login, registration, password
 * reset and change, profile update, adding and fetching tattoo vouchers, logout, and a periodic
 * connectivity probe. All of these share one activeRequest field that lets only one request run at
 * a time. Each coroutine waits, frame by frame, while another request is in flight; the version
 * check and the probe give up instead. It then sets the field, yields until the request is done
 * and clears it at the end. Success is judged by the code parsed from the STATUS response header.
 * Results flow out to CacheManager, UserController, LoginEngine.LoginErrorCode and
 * CanvasController popups. Calls that need a login reuse the cookie captured from the login
 * response through getHeadersForRequest, so a login must be stored before profile, password,
 * voucher or logout calls.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;

using britevex.backpack;
using britevex.canvas;
using britevex.types;
using network.github.md4h;

namespace britevex.comm
{

	public partial class Phone : MonoBehaviour {

		/// <summary>
		/// Seconds used as the login polling limit and again as the extra pause before a dropped
		/// connection is reported, so an unanswered login takes about 10 s before its popup
		/// appears.
		/// </summary>
		private static float timeOut = 5f;
		/// <summary>
		/// Compared with the parsed STATUS code and means HTTP 200; the creation calls check 201
		/// directly instead.
		/// </summary>
		private const uint kSuccessErrorCode = 200;
		/// <summary>
		/// The one request in flight, used by every coroutine here as a lock: non-null means busy.
		/// Each normal exit sets it back to null; if a path leaves it set, every coroutine waiting
		/// on it keeps spinning.
		/// </summary>
		WWW activeRequest;
		
		//Known URLs
		private const string HTML_DOCTYPE_HEADER = "<!doctype html";
		
		
		//Gets an expiring authenthicated session for the APP ID ( uuid )
		private const string URL_TARGET_LOGIN = "/login";
		
		//Create Account
		private const string URL_TARGET_REGISTER = "/users";
		
		//Gets the database version.
		private const string URL_TARGET_VERSION = "/version";
		
		//Resets Password
		private const string URL_TARGET_PASSWORDRESET = "/password_resets";
		
		//Downloads Markers
		private const string URL_TARGET_MARKER_FETCH = "/markers";
		
		//Experience Data
		private const string URL_TARGET_EXP_DATA = "/expdata";
		
		//Logout
		private const string URL_TARGET_LOGOUT = "/logout";

		// MyTattooVoucher Data
		private const string URL_TARGET_MYTATTOOS_GET = "/tattoo_vouchers/";
		private const string URL_TARGET_MYTATTOOS_ADD = "/tattoo_vouchers";

		
		/// <summary>
		/// Read through markerIdList and reset to null whenever the component is enabled.
		/// </summary>
		private MarkerToken[] _markerIdList;
		
		/// <summary>
		/// Exposed through markerInfoList and, like the id list, cleared in OnEnable.
		/// </summary>
		private Dictionary<string, MarkerToken> _markerInfoList;
		private Dictionary<int, TattooVoucherInfo> _TattooVoucherList;
		private Dictionary<string, SoundwaveTattooInfo> _swTattooInfoList; 


		/// <summary>
		/// Filled by Json.NET from the /version response, so the field names must match the JSON
		/// keys.
		/// </summary>
		[System.Serializable]
		public class databaseVersionInfo
		{
			/// <summary>
			/// Compared with the caller's version; any lower caller version triggers the update
			/// warning that carries message.
			/// </summary>
			public float current_app_version;
			/// <summary>
			/// A caller version below this makes the last argument passed to showGeneralWarning
			/// true.
			/// </summary>
			public float minimum_app_version;
			public string message;
		}
		
		/// <summary>
		/// Shape of one voucher as the voucher endpoints return it. It is copied into
		/// TattooVoucherInfo before it reaches the cache, with id turned into the string voucherid.
		/// </summary>
		[System.Serializable]
		public class voucherDataFromWWW
		{
			public int id;
			public string purchase_token;
			public string created_at;
			public int user_id;
			public string store_id;
			public bool is_redeemed;
		}

		/// <summary>
		/// Used only to log the server's error text when a login body cannot be read as a
		/// LoginToken.
		/// </summary>
		[System.Serializable]
		public class ErrorToken {
			public string error;
		}

		/// <summary>
		/// Singleton reference set in Awake; every coroutine in the app that calls the backend goes
		/// through this instance.
		/// </summary>
		public static Phone thePhone = null;
		/// <summary>
		/// Time.fixedTime of the last probe. Zero means none has run yet, which forces a probe on
		/// the first Update.
		/// </summary>
		float lastTimeChecked = 0;
		/// <summary>
		/// Minimum seconds between connectivity probes.
		/// </summary>
		float FREQUENCY_TO_CHECK_CONNECTION = 5;
		/// <summary>
		/// Address fetched by checkIfConnection; any error from it counts as having no internet.
		/// </summary>
		public string testURL = "https://pelviza.com";

		/// <summary>
		/// Runs on every enable, and clearing activeRequest here means a request left set while the
		/// component was disabled no longer blocks later calls.
		/// </summary>
		void OnEnable()
		{
			_markerIdList = null;
			_markerInfoList = null;
			activeRequest = null;
		}

		/// <summary>
		/// The first Phone to wake becomes thePhone and survives scene loads. Any later instance
		/// destroys only this component, not its GameObject.
		/// </summary>
		void Awake()
		{
			if(thePhone != null )
			{
				if( thePhone != this )
					Destroy(this);
			}
			else
			{
				thePhone = this;
				DontDestroyOnLoad( this );
			}
		}
		
		void Start () 
		{			
		}
		
		void Update () 
		{
			// Uses fixed-step time, so the interval follows Time.fixedTime rather than wall-clock
			// time.
			float currentTime = Time.fixedTime;	

			// Example: with the last check at 12.0, a frame at 17.1 passes (5.1 > 5) and starts a
			// probe, while 17.0 does not. Because the probe holds activeRequest, other calls may
			// have to wait until it finishes.
			if(lastTimeChecked==0 || currentTime - lastTimeChecked >FREQUENCY_TO_CHECK_CONNECTION)
			{
				StartCoroutine(checkIfConnection());
				lastTimeChecked = currentTime;
			}
		}

		/// <summary>
		/// Has the shape of a .NET certificate validation callback and accepts a server certificate
		/// only when SslPolicyErrors reports no errors at all.
		/// </summary>
		static bool TrustCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate x509Certificate, System.Security.Cryptography.X509Certificates.X509Chain x509Chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
		    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}
		
		// a response without a status line counts as a failure
		int httpCode(Dictionary<string,string> headers)
		{
			// The -1 result never equals any code the callers test for, so they fall through to
			// their generic failure branch.
			return headers.ContainsKey("STATUS") ? httpCode(headers["STATUS"]) : -1;
		}

		// releases the request, so later requests still run, and gives the error to throw
		WWWSSLException releaseSSLRequest()
		{
			// Clearing the lock before the throw matters because the exception ends the calling
			// coroutine before its own final reset of activeRequest can run.
			WWW sslRequest = activeRequest;
			activeRequest = null;
			return new WWWSSLException (sslRequest, "Server is sending a self signed certificate. Secure connection failed");
		}

		int httpCode(string status)
		{
			// Split(null) splits on any whitespace. "HTTP/1.1 404 Not Found" gives three parts,
			// and the second parses to 404. A bare "404" has one part and is parsed from the
			// first. "OK" alone yields -1.
			string[] code = status.Split(null);
		
			int httpCode = -1;
			if(code.Length>1 && int.TryParse(code[1],out httpCode))
			{
				return httpCode;
			}
			if(code.Length>0 && int.TryParse(code[0],out httpCode))
			{
				return httpCode;
			}
			return -1;
			
		}

		/// <summary>
		/// Lets callers that are not coroutines start the voucher fetch; its results reach the rest
		/// of the app only through the cache.
		/// </summary>
		public void requestMyTattooVoucherList()
		{
			StartCoroutine( getMyTattooVouchers() );
		}

		/// <summary>
		/// Merges a login response into the cached LoginToken, or a new one if none is cached, and
		/// passes it to UserController. It returns true only when the token ends up holding a
		/// cookie. That is checked in finally, so it also holds when a cached token already had a
		/// cookie and the response set none.
		/// </summary>
		bool storeLoginDataFromJSONString(Dictionary<string, string> respHeaders, string jsonstring, string password, out string error)
		{
			LoginToken theLoginToken = null;
			bool retval = false;
			error = null;
			try
			{
				theLoginToken = 
					(britevex.backpack.CacheManager.theCacheManager.getLoginToken());
					
				if( theLoginToken == null )
				{
					theLoginToken = new LoginToken();
				}

				
				// Set-Cookie is preferred over Set-Cookie2. The header name recorded in cookieType
				// later becomes the request header name in getHeadersForRequest.
				if (respHeaders.ContainsKey("Set-Cookie")){
					theLoginToken.cookieType = "Cookie";
					theLoginToken.cookie = respHeaders["Set-Cookie"];
					SM_Debug.Log("login Cookie set");
				} else if (respHeaders.ContainsKey("Set-Cookie2")){
					theLoginToken.cookieType = "Cookie2";
					theLoginToken.cookie = respHeaders["Set-Cookie2"];
					SM_Debug.Log("login Cookie2 set");
				}
				
				// Json.NET maps the login body onto LoginToken; a body that does not fit jumps to
				// the catch with theLoginToken already assigned.
				var loginData = 
					JsonConvert.DeserializeObject<LoginToken>(jsonstring);
					
				// id is always taken from the response; the other fields overwrite cached values
				// only when the response carries them.
				theLoginToken.id = loginData.id;
				
				// The caller's password is stored first, then replaced by the response's password
				// field if one is present.
				if (password != null) {
					theLoginToken.password = password;
				}
				
				if( loginData.password != null )
					theLoginToken.password = loginData.password;
				
				if( loginData.email!=null )
					theLoginToken.email = loginData.email;
				
				if( loginData.first_name != null )
					theLoginToken.first_name = loginData.first_name;
				
				if( loginData.last_name != null )
					theLoginToken.last_name = loginData.last_name;
				
				if( loginData.user_role != null )
					theLoginToken.user_role = loginData.user_role;
				
				if( loginData.firebase_token != null )
					theLoginToken.firebase_token = loginData.firebase_token;
			}
			catch(System.Exception)
			{
				// The second attempt reads the body as ErrorToken only to log the server's
				// message.
				try
				{
					ErrorToken errorToken = JsonConvert.DeserializeObject<ErrorToken>(jsonstring);
					if (errorToken != null)
					{
						SM_Debug.LogError("Server returned error: " + errorToken.error);
					}
				}
				catch (System.Exception otherException)
				{
					SM_Debug.LogError("error thrown in storeLoginDataFromJSONString: " + otherException.Message);
					retval = false;
				}
			}
			finally
			{
				// Runs whether or not parsing threw, so a cookie captured before a parse failure
				// still causes the token to be stored and true to be returned.
				if( theLoginToken != null && theLoginToken.cookie != null)
				{
					UserController.theUserController.setLoginToken(theLoginToken);	// sets the users tokens	
					retval = true;
				}
			}

		
			return retval;
		}

		/// <summary>
		/// Posts an empty JSON object to /version and compares the returned versions with
		/// currentversion. Unlike the other calls, it returns at once, doing nothing, when another
		/// request is in flight, including the periodic probe.
		/// </summary>
		public IEnumerator databaseGetVersion(float currentversion)
		{
			Dictionary<string,string> respHeaders = new Dictionary<string,string>();
			// dictionary should already be carrying headers from base
			if(activeRequest!=null)
			{
				yield break;
			}
			
			// SplashController.url is the base that every endpoint path here is appended to.
			string theURL = SplashController.url + URL_TARGET_VERSION;
		
			Debug.Log ("Trying to get version via " + theURL);
			string postdata = "{}";
			// A non-null body makes WWW send a POST, which is why an empty JSON object is sent
			// instead of null.
			byte [] datas = Encoding.UTF8.GetBytes(postdata.ToCharArray());
			activeRequest = new WWW( theURL,
			                        datas,
			                        getHeadersForRequest(false));
			yield return activeRequest;
			if( activeRequest != null )
			{
				// Only SSL failures are acted on here; any other transport error is logged and the
				// check ends with no message.
				if( activeRequest.error != null  )
				{
					
					Debug.Log("error | " + activeRequest.error);
					if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
					{
						// server is sending a self signed certificate. For now throw error
						throw releaseSSLRequest();
					}
				}
				else
				{
					if(activeRequest.isDone)
					{						
						// An empty header set is treated as a dropped connection. After waiting
						// timeOut seconds, the app returns to the login screen with code #2; a
						// request that is not done gets #1 the same way.
						if(activeRequest.responseHeaders.Count>0)
						{
							databaseVersionInfo verInfo = 
								JsonConvert.DeserializeObject<databaseVersionInfo>(activeRequest.text);
							Debug.Log("database: "+verInfo.current_app_version);
							float playstoreversion = verInfo.current_app_version;
							float minimumAllowedversion = verInfo.minimum_app_version;
							Debug.Log("Max allowed version on database "+playstoreversion+" Minimum allowed version "+minimumAllowedversion);
							// Example: currentversion 1.2 against a current version of 1.5 and a
							// minimum of 1.3 shows the message with the last argument true. A
							// version of 1.4 shows it with false, and 1.5 or above shows nothing.
							if(currentversion<playstoreversion)
							{
								britevex.canvas.MessageCanvasController.theMessageController.showGeneralWarning(verInfo.message, true, currentversion<minimumAllowedversion);
							}
						}
						else
						{
							// Sometimes there is no response heaer !
							//On timeout packets are dropped, so we need to wait for timeout in order to give a error to the UI
							yield return new WaitForSeconds(timeOut);
							activeRequest.Dispose();
							britevex.canvas.CanvasController.theCanvasController.transitionIntoLogin("Cannot Connect -#2");
						}
					}
					else
					{
						// Sometimes there is no response heaer !
						//On timeout packets are dropped, so we need to wait for timeout in order to give a error to the UI
						yield return new WaitForSeconds(timeOut);
						
						activeRequest.Dispose();
						britevex.canvas.CanvasController.theCanvasController.transitionIntoLogin("Cannot Connect -#1");
					}
				}
				
			}
			activeRequest = null;
		}
		
		/// <summary>
		/// Posts the email to /password_resets without a cookie, after waiting for the lock. Every
		/// outcome popup reopens userModal and hides the busy indicator when it is dismissed.
		/// </summary>
		public IEnumerator sendPasswordReset( string email )
		{
			Dictionary<string,string> respHeaders = new Dictionary<string,string>();
			
			while(activeRequest!=null)
			{
				yield return null;
			}
			
			string theURL = SplashController.url + URL_TARGET_PASSWORDRESET;
			Debug.Log ("Trying to reset the following user password via " + theURL);
			//Send that information along with the authentication headers.
			string postData = "{\"email\":\"" + email + "\"}";
			
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			activeRequest = new WWW( theURL, data, 
			                        getHeadersForRequest(false));
			
			yield return activeRequest;
			
			
			
			if( activeRequest.error != null  )
			{
				
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				// Only these two exact error strings get a popup. Any other transport error is
				// only logged, and the busy indicator stays as it was.
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Password reset request cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Password reset request cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}	
			}
			else
			{
				Debug.Log("Password Reset URL headers: +\n" + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				int status = httpCode(respHeaders);
				
				// Anything other than exactly 200, including -1 for a missing STATUS header, is
				// reported as a wrong email.
				if( status == kSuccessErrorCode )
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("An email has been sent to " + email + " with a link to reset your password.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
					
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not reset password. Please check entered email is correct.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
			}
			
			activeRequest = null;
		}

		/// <summary>
		/// Creates an account by posting to /users, then on 201 logs straight in with the same
		/// credentials. LoginErrorCode starts at -1 and is set to the parsed status once a response
		/// arrives.
		/// </summary>
		public IEnumerator registerRequest( string email, string password, string firstname, string lastname  )
		{
			LoginEngine.theLoginEngine.LoginErrorCode = -1;
			Dictionary<string,string> respHeaders = new Dictionary<string,string>();
			
			while(activeRequest!=null)
			{
				yield return null;
			}

			// The cached token is read only for its firebase_token; with no cached token, that
			// field is left out of the body.
			LoginToken theLoginToken = britevex.backpack.CacheManager.theCacheManager.getLoginToken(); //used to get the user firebase token
			
			string theURL = SplashController.url + URL_TARGET_REGISTER;
			Debug.Log ("Trying to create the following user via " + theURL);
			
			Debug.Log ("first name is: " + firstname);
			//Send that information along with the authentication headers.
			string postData="";
			if (theLoginToken != null)
			{
				postData = "{\"email\":\"" + email + "\",\"password\":\"" + password + "\"" + ",\"first_name\":\"" + firstname + "\"" + ",\"last_name\":\"" + lastname + "\"" + ",\"firebase_token\":\"" + theLoginToken.firebase_token + "\"" + "}";
			}
			else
			{
				postData = "{\"email\":\"" + email + "\",\"password\":\"" + password + "\"" + ",\"first_name\":\"" + firstname + "\"" + ",\"last_name\":\"" + lastname + "\"" + "}";
			}
			
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			activeRequest = new WWW( theURL, data, 
			                        getHeadersForRequest(false));
			
			yield return activeRequest;
			
			
			
			if( activeRequest.error != null  )
			{
				
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Account creation cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Account creation cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}	
			}
			else
			{
				Debug.Log("Account Register URL headers: +\n" + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				int status = httpCode(respHeaders);
				LoginEngine.theLoginEngine.LoginErrorCode = status;
				
				// 201 Created marks success here. 400, 409 and every other code each get their own
				// popup.
				if( status == 201 )
				{
					// get login with user info
					activeRequest = null;
					// activeRequest is cleared just before this because loginRequest waits while
					// the lock is set and would otherwise wait on this coroutine forever;
					// registration finishes only when the login does.
					yield return StartCoroutine( loginRequest(email, password) );
							
				}
				else if ( status == 400 )
				{
					// bad request
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("400: Bad Request. Account creation cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if ( status == 409 )
				{
					// a user already exists with email address email
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("An account already exists for " + email + " . Account creation cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not create account. Sorry, try again later.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
			}
			
			activeRequest = null;
		}

		/// <summary>
		/// Returns true only when the current response's STATUS code equals errorCode. A missing
		/// header, or any exception such as there being no active request, gives false.
		/// </summary>
		private bool activeRequestContainsError(int errorCode){

			bool outcomingCode = false;
			int errorCodeFound;
			
			try{
				Dictionary<string, string> heads = activeRequest.responseHeaders;
				if(heads.ContainsKey("STATUS")){
					errorCodeFound = httpCode(heads["STATUS"]);
					if(errorCode==errorCodeFound){
						outcomingCode = true;
					}
				}
			}catch{
				outcomingCode = false;
			}
			return outcomingCode;
		}

		/// <summary>
		/// Posts the email and the md5 of the password to /login without a cookie, polling rather
		/// than yielding on the request so it can give up after timeOut seconds. A 200 response
		/// with a JSON body goes through storeLoginDataFromJSONString. LoginErrorCode ends as the
		/// HTTP status, or -1 for timeouts, HTML bodies and responses that yield no cookie.
		/// </summary>
		public IEnumerator loginRequest( string email, string password  )
		{
			LoginEngine.theLoginEngine.LoginErrorCode = -1;
			Dictionary<string,string> respHeaders = new Dictionary<string,string>();
			
			while(activeRequest!=null)
			{
				yield return null;
			}
			
			string theURL = SplashController.url + URL_TARGET_LOGIN;
			Debug.Log ("Trying to get login token via " + theURL);
			//Send that information along with the authentication headers.
			string postData = "{\"email\":\"" + email + "\"" + ",\"password\":\"" + md5 (password) + "\"}";
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			activeRequest = new WWW( theURL, data, 
			                                getHeadersForRequest(false));
			
			// Checks every 0.1 s until the request is done or about timeOut seconds have been
			// counted; with timeOut at 5, that is roughly 50 checks.
			float waitTimeBeforeFailing = timeOut;
			float waitingTimeSoFar=0.0f;
			int checkEachSomeTime = 10;
			waitingTimeSoFar += 0.1f;
			while(!activeRequest.isDone && waitingTimeSoFar < waitTimeBeforeFailing){
				waitingTimeSoFar += 0.1f;
				yield return new WaitForSeconds(0.1f);
				if(waitingTimeSoFar % checkEachSomeTime==0){
					if(activeRequestContainsError(200)){
						Debug.Log("Response HTML is HTML");
						activeRequest.Dispose();
					}
				}
			}
			
			// A request still unfinished after polling gets another timeOut-second wait before it
			// is disposed and the user is told to check the connection.
			if(!activeRequest.isDone){
				Debug.Log("Timeout Connection");
				yield return new WaitForSeconds(timeOut);
				activeRequest.Dispose();
				britevex.canvas.CanvasController.theCanvasController.showPopupOK("Time out response. Make sure you're able to connect to the internet"
					, todo =>	
					{
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
			}

			 else if( activeRequest.error != null  )
			{
				
				Debug.Log("error | " + activeRequest.error +" category "+activeRequest.responseHeaders);
				// The SSL check comes before the string comparisons because it throws and ends the
				// coroutine.
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Login request cancelled.", todo =>	
					{
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Login request cancelled.", todo =>	
						{
							britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
						} );
				}	
			}
			else
			{
				Debug.Log("Login URL headers: +\nSTATUS: " + (activeRequest.responseHeaders.ContainsKey("STATUS") ? activeRequest.responseHeaders["STATUS"] : ""));
				respHeaders = activeRequest.responseHeaders;
				
				int status = httpCode(respHeaders);
				LoginEngine.theLoginEngine.LoginErrorCode = status;
				
				// The HTTP code alone is not trusted as success: the body is checked for HTML
				// before it is parsed.
				if( status == kSuccessErrorCode )
				{
					//store the login token and mediapath
					string outError;				
					string responseText = activeRequest.text;
					
					// The lock is cleared inside this branch because yield break skips the reset
					// at the end of the method.
					if(responseText.StartsWith(HTML_DOCTYPE_HEADER))
					{
						Debug.Log("Response HTML is HTML");
						LoginEngine.theLoginEngine.LoginErrorCode = -1;

						yield return new WaitForSeconds(timeOut);
						britevex.canvas.CanvasController.theCanvasController.showPopupOK("Time out response. Make sure you're able to connect to the internet"
							, todo =>	
							{
								britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
							} );
						activeRequest = null;
						yield break;
					}

					Debug.Log("Response: " + responseText);
					// The password as typed is passed on so the token can keep it, while the
					// server received only its md5.
					bool userisvalid  = storeLoginDataFromJSONString(respHeaders, responseText, password, out outError);

					
					// On success, the cached token gets the email the user typed and is passed to
					// UserController a second time, then the busy indicator is hidden.
					if( userisvalid )
					{
						LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();
						if( token != null )
						{
							// new
							token.email = email;
							UserController.theUserController.setLoginToken( token );
							// idle
							britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
						}
						
					}
					else
					{
						// bad response from server
						LoginEngine.theLoginEngine.LoginErrorCode = -1;
						britevex.canvas.CanvasController.theCanvasController.showPopupOK("Bad username and/or password. Login request cancelled.", todo =>	
						                                                           {
							britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
						} );
					}
				}
				else if( status == 401 )
				{
					// unauth
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					// The busy indicator is hidden both immediately and again when the popup is
					// dismissed.
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Your authorization credentials were not correct. Login request cancelled.", todo =>	
					{
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not login. Try again, or contact support.", todo =>	
					{
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
			}
			activeRequest = null;
		}

		/// <summary>
		/// Sends the new email and names to /users/{id} with the login cookie. It reads the cached
		/// token's id, so a login must already be stored. user_role is always sent as "user".
		/// </summary>
		public IEnumerator updateUserRequest( string email, string firstname, string lastname )
		{
			LoginEngine.theLoginEngine.LoginErrorCode = -1;
			Dictionary<string, string> respHeaders = new Dictionary<string, string>();

			while(activeRequest!=null)
			{
				yield return null;
			}
			
			string theURL = SplashController.url + URL_TARGET_REGISTER + "/" + britevex.backpack.CacheManager.theCacheManager.getLoginToken().id;
			Debug.Log ("Trying to update the following user via " + theURL);
			
			//Send that information along with the authentication headers.
			string postData = "{\"email\":\"" + email + "\"" + ",\"first_name\":\"" + firstname + "\"" + ",\"last_name\":\"" + lastname + "\"" + ",\"user_role\":\"" + "user" + "\"" + "}";
			
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			activeRequest = new WWW( theURL, data, 
			                        getHeadersForRequest(true));
			yield return activeRequest;
			
			// Same error handling as registration, with popups that reopen userModal.
			if( activeRequest.error != null  )
			{
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}	
			}
			else
			{
				Debug.Log("Account Register URL headers: +\n" + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				int status = httpCode(respHeaders);
				LoginEngine.theLoginEngine.LoginErrorCode = status;
				
				// Only non-null fields in the returned user overwrite the cached token before it
				// is passed back to UserController.
				if( status == kSuccessErrorCode )
				{
					// user that has been edited
					LoginToken userEdit = JsonConvert.DeserializeObject<LoginToken>( activeRequest.text );
					LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();
					if( token != null )
					{
						if(userEdit.email != null)
							token.email = userEdit.email;
						if(userEdit.first_name != null)
							token.first_name = userEdit.first_name;
						if(userEdit.last_name != null)
							token.last_name = userEdit.last_name;
						if(userEdit.user_role != null)
							token.user_role = userEdit.user_role;
						// new
						UserController.theUserController.setLoginToken( token );
						// idle
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					}
					
				}
				else if ( status == 400 )
				{
					// bad request
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("400: Bad Request. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if ( status == 409 )
				{
					// a user already exists with email address email
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("An account already exists for " + email + " . Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not update account. Sorry, try again later.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
			}
			activeRequest = null;
		}

		/// <summary>
		/// Sends the md5 of the new password to /users/{id} with the cookie. On 200, the cached
		/// token is passed back to UserController unchanged; other codes show the same kinds of
		/// popups as the profile update.
		/// </summary>
		public IEnumerator updatePasswordRequest( string newpass )
		{
			LoginEngine.theLoginEngine.LoginErrorCode = -1;
			Dictionary<string, string> respHeaders = new Dictionary<string, string>();
			
			while(activeRequest!=null)
			{
				yield return null;
			}
						
			string theURL = SplashController.url + URL_TARGET_REGISTER + "/" + britevex.backpack.CacheManager.theCacheManager.getLoginToken().id;
			Debug.Log ("Trying to update the following password via " + theURL);
			
			//Send that information along with the authentication headers.
			string postData = "{\"password\":\"" + md5 (newpass) + "\"}";
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			activeRequest = new WWW( theURL, data, 
			                        getHeadersForRequest(true));
			yield return activeRequest;
			
			if( activeRequest.error != null  )
			{
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				// Transport errors other than these two strings are only logged.
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Password update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}	
			}
			else
			{
				Debug.Log("Password Update URL headers: +\n" + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				int status = httpCode(respHeaders);
				LoginEngine.theLoginEngine.LoginErrorCode = status;
				
				if( status == kSuccessErrorCode )
				{
					// user that has been edited
					LoginToken userEdit = JsonConvert.DeserializeObject<LoginToken>( activeRequest.text );
					LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();
					if( token != null )
					{
						
						// new
						UserController.theUserController.setLoginToken( token );
						// idle
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					}
					
				}
				else if ( status == 400 )
				{
					// bad request
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("400: Bad Request. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else if ( status == 409 )
				{
					// a user already exists with email address email
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("An account already exists. Account update cancelled.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not update account. Sorry, try again later.", todo =>	
					                                                           {
						UserController.theUserController.userModal.SetActive(true);
						britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					} );
				}
			}
			activeRequest = null;
		}


			
		
// Now we will handle transaction for my tattoo vouchers screen
		
		public IEnumerator addMyTattooVoucher( TattooVoucherInfo info )
		{
			// Posts a purchase's token, store id and the logged-in user's id to /tattoo_vouchers
			// with the cookie, which needs a cached login token. On 201, the created voucher is
			// written into the cache; every other outcome only shows a popup with an empty dismiss
			// action.
			Debug.Log( "Adding Tattoo Voucher... " );
			
			Dictionary<string, string> respHeaders = new Dictionary<string, string>();
			
			// dictionary should already be carrying headers from base
			while( activeRequest != null )
			{
				yield return null;
			}
			
			LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();
			
			string theURL = SplashController.url + URL_TARGET_MYTATTOOS_ADD;
			Debug.Log ("Trying to add tattoo voucher via " + theURL);
			// user_id is sent as a JSON string, built from the cached token's id.
			string datafields = 
				"{\"purchase_token\":\"" + info.purchasetoken + 
					"\",\"user_id\":\"" + token.id +
					"\",\"store_id\":\"" + info.storeid + 
					"\"}";
			byte [] datas = Encoding.UTF8.GetBytes(datafields.ToCharArray());
			activeRequest = new WWW( theURL,
			                        datas,
			                        
			                        getHeadersForRequest(true));
			
			yield return activeRequest;
			
			
			if( activeRequest.error != null  )
			{
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				// Only these two exact error strings produce a popup; other transport errors are
				// only logged.
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Adding tattoo voucher failed.", todo =>		{} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Adding tattoo voucher failed.", 
					                                                           todo =>		{} );
				}	
			}
			else
			{
				Debug.Log("Add tattoo voucher URL headers: \nSTATUS: " + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				int status = httpCode(respHeaders);
				
				// 201 Created marks success. 400 is reported as a voucher already added, and 422
				// as a purchase the server could not verify.
				if( status == 201 )
				{
					voucherDataFromWWW newTattooVoucherInfo = 
						JsonConvert.DeserializeObject<voucherDataFromWWW>( activeRequest.text );
					
					if( newTattooVoucherInfo != null )
					{
						Debug.Log("Tattoo Voucher successfully added: " + newTattooVoucherInfo.purchase_token);
						
						TattooVoucherInfo tattoo = new TattooVoucherInfo();
						tattoo.purchasetoken = newTattooVoucherInfo.purchase_token;
						tattoo.storeid = newTattooVoucherInfo.store_id;
						// The numeric server id becomes the string voucherid; for example, 57
						// becomes "57".
						tattoo.voucherid = newTattooVoucherInfo.id.ToString();
						tattoo.is_redeemed = newTattooVoucherInfo.is_redeemed;
						
						// updates the cache... (gives to load screen?)
						britevex.backpack.CacheManager.theCacheManager.updateVoucher( tattoo );


					}
				}
				else if( status == 400 )
				{
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Tattoo Voucher already added: " + info.purchasetoken, todo =>	
					                                                           {


					} );
				}
				else if( status == 401 )
				{
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Adding tattoo voucher - unauthorized access. Please try again.", todo =>	
					                                                           {
						
					} );
				}
				else if( status == 422 )
				{
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Verification server was not able to process this transaction " + info.purchasetoken, todo =>	
					                                                           {
					} );
				}
				else
				{
					britevex.canvas.CanvasController.theCanvasController.hideThreeDotBusySignal();
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Adding tattoo voucher - unknown error. Please try again.",
					                                                           todo =>	{} );
				}
			}
		
			Debug.Log( "Adding Tattoo Voucher... DONE");
			activeRequest = null;
		}


		/// <summary>
		/// Probes testURL with a plain GET. If another request holds the lock, it skips this round
		/// instead of waiting, and the next attempt comes from a later Update.
		/// </summary>
		private IEnumerator checkIfConnection(){
			
			if(activeRequest!=null)
			{
				yield break;
			}
						
			activeRequest = new WWW( testURL);
			yield return activeRequest;
			
			// Any non-empty error shows the no-internet bar; a finished request with no error
			// hides it.
			if( activeRequest!=null && !string.IsNullOrEmpty( activeRequest.error  ))
			{
				britevex.canvas.CanvasController.theCanvasController.showInternetConnectionBar();
			}
			else{
				britevex.canvas.CanvasController.theCanvasController.hideInternetConnectionBar();
			}
			activeRequest = null;
		}

		/// <summary>
		/// Fetches the logged-in user's vouchers from /tattoo_vouchers/?user_id={id} with the
		/// cookie, where a null body makes WWW send a GET. After a 200, the same request is sent
		/// again and its body is parsed as a JSON list. Each entry is written into the cache, and
		/// the cache is then saved.
		/// </summary>
		public IEnumerator getMyTattooVouchers(  )
		{
			Dictionary<string, string> respHeaders = new Dictionary<string, string>();
			
			// dictionary should already be carrying headers from base
			while(activeRequest != null)
			{
				yield return null;
			}
			
			LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();

			// The cached token's id is read directly, so a stored login is required before this
			// runs.
			string theURL = SplashController.url + URL_TARGET_MYTATTOOS_GET + "?user_id=" + token.id;
			Debug.Log ("Trying to get tattoo vouchers via " + theURL + " url=" + theURL);
			
			activeRequest = new WWW( theURL, null,
			                                getHeadersForRequest(true));
			yield return activeRequest;
			
			
			if( activeRequest.error != null  )
			{
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Fetching tattoo vouchers failed.", todo =>		{} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Fetching tattoo vouchers failed.", 
					                                                           todo =>		{} );
				}	
			}
			else
			{
				
				Debug.Log ("getMyTattooVouchers URL: " + theURL + "\n" + "request headers: " + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				
				int status = httpCode(respHeaders);
				
				
				if( status == kSuccessErrorCode )
				{
					// The first response is used only for its status; it is disposed and the same
					// request is sent again, then waited on frame by frame.
					activeRequest.Dispose();
					yield return null;
					
					activeRequest = new WWW( theURL, null,
					                        getHeadersForRequest(true));
					while( !activeRequest.isDone )
					{
						Debug.Log("downloading file from URL: " + theURL + " count= ");
						yield return null;
					}
					yield return null;		// give yield an extra check before proceding
					if( activeRequest.error != null )
					{
						britevex.canvas.CanvasController.theCanvasController.showPopupOK("Fetching my tattoo voucher - request failed. File not downloaded.", todo =>		{} );
					}
					else if( !activeRequest.isDone )
					{
						britevex.canvas.CanvasController.theCanvasController.showPopupOK("Fetching my tattoo voucher - request timeout. Please try again.", todo =>	{} );
					}
					else
					{
						Debug.Log(">>>5 I have a data! " + activeRequest.text );
						// The body must be a JSON array; each element maps onto voucherDataFromWWW
						// by key name.
						List<voucherDataFromWWW> voucherList = JsonConvert.DeserializeObject<List<voucherDataFromWWW>>( activeRequest.text );
						
						List<TattooVoucherInfo> theList = new List<TattooVoucherInfo>();
						
						foreach( voucherDataFromWWW voucherData in voucherList )
						{
							// Logs each voucher's fields as it is read, before conversion.
							Debug.Log("JSON: " + voucherData.created_at + " " + voucherData.id + " " + voucherData.purchase_token + " " + voucherData.is_redeemed);
							
							TattooVoucherInfo tattooToken = new TattooVoucherInfo();
							tattooToken.purchasetoken = voucherData.purchase_token;
							tattooToken.storeid = voucherData.store_id;
							tattooToken.voucherid = voucherData.id.ToString();
							tattooToken.is_redeemed = voucherData.is_redeemed;
							
							theList.Add( tattooToken );
						}
						
						// updates the cache...
						foreach( TattooVoucherInfo voucher in theList )
							britevex.backpack.CacheManager.theCacheManager.updateVoucher( voucher );

						// write hidden cache to disk - hides hidden at this point
						britevex.backpack.CacheManager.theCacheManager.saveVouchers();
					}
				}
				else if( status == 401 )
				{
					// 401 gets a popup; every other status is dropped without a message.
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Fetching my tattoo vouchers - Unauthorized Access. Please try again.", todo =>	{} );
				}
				else
				{
					//it is empty, meaning we didn't request vouchers
				}
			}
			
			// Disposed here so the handle is released on both the error and success paths before
			// the lock is cleared.
			if(activeRequest!=null){
				activeRequest.Dispose();
			}
			activeRequest = null;
			
		}

		/// <summary>
		/// Drops the cached login token, so later calls that ask for the cookie go out without one.
		/// </summary>
		void handleExpiredCredentials()
		{
			CacheManager.theCacheManager.clearLoginToken();
		}


		/// <summary>
		/// Posts an empty JSON object to /logout with the cookie. Only a 200 clears the cached
		/// login token and unsubscribes from the newuser messaging topic; other statuses leave the
		/// local login in place.
		/// </summary>
		public IEnumerator logoutRequest(  )
		{
			Dictionary<string, string> respHeaders = new Dictionary<string, string>();
			
			while(activeRequest != null)
			{
				yield return null;
			}

			string postData = "{}"; 
			byte [] data = Encoding.UTF8.GetBytes( postData.ToCharArray() );
			
			string theURL = SplashController.url + URL_TARGET_LOGOUT;
			Debug.Log ("Trying to logout via " + theURL);

			activeRequest = new WWW( theURL, data,
			                                
			                                getHeadersForRequest(true));
			yield return activeRequest;
			
			
			if( activeRequest.error != null  )
			{
				Debug.Log("error | " + activeRequest.error);
				if(network.github.md4h.WWWSSLException.IsSSLException (activeRequest))
				{
					// server is sending a self signed certificate. For now throw error
					throw releaseSSLRequest();
				}
				
				if(activeRequest.error == "Cannot connect to destination host")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect to the database. Logout request failed.",
					                                                           todo =>	{} );
				}
				else if(activeRequest.error == "Error: SSL CA certificate error (_socket = 3)")
				{
					britevex.canvas.CanvasController.theCanvasController.showPopupOK("Could not connect securely to database. Logout request failed.", 
					                                                           todo =>		{} );
				}	
			}
			else
			{
				
				Debug.Log("Logout URL headers: \nSTATUS: " + activeRequest.responseHeaders);
				respHeaders = activeRequest.responseHeaders;
				
				int status = httpCode(respHeaders);
				
				
				if( status == kSuccessErrorCode )
				{
					Debug.Log("Logout Complete: \n" + activeRequest.text);
					
					// remove all login data
					CacheManager.theCacheManager.clearLoginToken();
					// Stops topic messages for this device once the local login data is gone.
					Firebase.Messaging.FirebaseMessaging.Unsubscribe( "/topics/newuser" );
				}
				// The response is disposed only on the non-error path; the error path just clears
				// the lock below.
				if(activeRequest!=null){
					activeRequest.Dispose();
				}
				activeRequest = null;
			}

			activeRequest = null;
		}

		/// <summary>
		/// Builds request headers: always no-cache and a JSON content type, plus the stored cookie
		/// when includecookie is true and the cached token has both cookie and cookieType. For
		/// example, after a login answered with Set-Cookie, the added header is named "Cookie" and
		/// carries that value.
		/// </summary>
		public Dictionary<string, string> getHeadersForRequest( bool includecookie )
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			headers.Add("cache-control", "no-cache");
			headers.Add("content-type", "application/json");
			LoginToken token = britevex.backpack.CacheManager.theCacheManager.getLoginToken();
			if( includecookie && token != null && !string.IsNullOrEmpty(token.cookie) && !string.IsNullOrEmpty(token.cookieType) )
			{
				headers.Add(token.cookieType, token.cookie);
			}
			return headers;
		}

		/// <summary>
		/// Read-only view of _markerIdList, null after every OnEnable until the list is filled.
		/// </summary>
		public MarkerToken[] markerIdList
		{
			get { return _markerIdList; }
		}

		/// <summary>
		/// Read-only view of _markerInfoList, with the same null reset on enable.
		/// </summary>
		public Dictionary<string, MarkerToken> markerInfoList
		{
			get { return _markerInfoList; }
		}
	}
}
