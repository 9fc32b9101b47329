/*
 * Keeps the app's local cache under Unity's persistent data folder. It builds every cache path
 * from fixed folder names and extensions, holds the login token, app token and voucher list in
 * memory, and reads and writes them through Storage. Awake publishes the shared instance, and
 * Start then loads vouchers, the app token and the login token from disk. Marker files are fetched
 * by coroutines that skip any file whose cached copy already matches its hash. A dictionary keyed
 * by local path stops two coroutines from downloading the same file at once.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using britevex.types;
using britevex.canvas;

namespace britevex.backpack {
	public class CacheManager : MonoBehaviour {
	    /// <summary>
	    /// Everything lives under &lt;persistentDataPath&gt;/cache. The two tokens sit directly in
	    /// it, and marker data and vouchers each have their own subfolder. Per-marker audio and
	    /// images go under playback/&lt;id&gt;/. Renaming any of these values changes where
	    /// existing caches are looked for, so files written under the old names are no longer
	    /// found.
	    /// </summary>
	    static string CACHE_DIR = "cache";
        static string CACHE_LOGINTOKEN_FILE = "loginToken.smdat";
        static string CACHE_APPTOKEN_FILE = "appToken.smdat";
                
        static string CACHE_MARKER_DIR = "armarker";
        static string CACHE_PLAYBACK_DIR = "playback";
        static string CACHE_VOUCHER_DIR = "voucher";
        static string CACHE_DATA_EXTENSION = "smdat";
        static string CACHE_MARKER_FSET_EXTENSION = "fset";
        static string CACHE_MARKER_FSET3_EXTENSION = "fset3";
        static string CACHE_MARKER_ISET_EXTENSION = "iset";        
        static string CACHE_AUDIO_EXTENSION = "ogg";
        static string CACHE_OVERLAY_EXTENSION = "png";
        static string CACHE_TATTOOIMAGE_EXTENSION = "png";
        
        /// <summary>
        /// loadVoucher skips entries whose purchasetoken is already here, so repeated loads don't
        /// duplicate them. Entries leave this list only through forgetVouchers.
        /// </summary>
        private List<TattooVoucherInfo> _tattooVoucherList = new List<TattooVoucherInfo>();
        /// <summary>
        /// Null until first loaded. After loadLoginToken or clearLoginToken it is never null,
        /// because a failed load is replaced by an empty LoginToken.
        /// </summary>
        private LoginToken _myUserData;
        /// <summary>
        /// Null until first loaded. After loadAppToken or clearAppToken it is never null, for the
        /// same reason as the login token.
        /// </summary>
        private AppToken _myAppData;

		/// <summary>
		/// Set only by the first instance to run Awake. Later instances leave it pointing at that
		/// first one.
		/// </summary>
		public static CacheManager theCacheManager;

		CacheManager() {}

		void Awake() {
			if (theCacheManager == null) {
				theCacheManager = this;
			} 
		}
		
		/// <summary>
		/// Loads in this order once the scene starts. Code that runs earlier still gets data,
		/// because the token getters load on demand when their field is null, and getVouchers
		/// always reloads.
		/// </summary>
		void Start() {
			loadVouchers();
			loadAppToken();
			loadLoginToken();
		}

		
		#region path methods
		
        /// <summary>
        /// For example, this gives &lt;persistentDataPath&gt;/cache/loginToken.smdat on platforms
        /// that use '/' as the separator.
        /// </summary>
        private static string pathLoginToken() {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR); 
            dir = Path.Combine(dir, CACHE_LOGINTOKEN_FILE);
            return dir;
        }
        
        private static string pathAppToken() {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR); 
            dir = Path.Combine(dir, CACHE_APPTOKEN_FILE);
            return dir;
        }
        
        private static string pathTattooVoucherDir() {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR); 
            dir = Path.Combine(dir, CACHE_VOUCHER_DIR);
            return dir;
        }
        
        /// <summary>
        /// Voucher files are named by purchase token, so token abc gives cache/voucher/abc.smdat.
        /// loadVouchers reverses this by stripping the extension from each file name.
        /// </summary>
        private static string pathTattooVoucher(string token) {
            string dir = Path.Combine(pathTattooVoucherDir(), token + "." + CACHE_DATA_EXTENSION);
            
            return dir;
        }
        
        private static string pathTattooVoucher(TattooVoucherInfo info) {
        	return pathTattooVoucher(info.purchasetoken);
        }

        /// <summary>
        /// This folder holds each marker's .smdat data file. It also holds one subfolder per marker
        /// id for the tracker sets, so id 42 gives armarker/42.smdat next to armarker/42/42.fset.
        /// </summary>
        public static string pathArtoolkitMarkerDir() {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR); 
            dir = Path.Combine(dir, CACHE_MARKER_DIR);
            return dir;
        }

        /// <summary>
        /// Uses marker.id, while forgetMarker(MarkerToken) uses marker.id_int.
        /// </summary>
        public static string pathArtoolkitMarkerDir(MarkerToken marker) {
            return pathArtoolkitMarkerDir(marker.id.ToString());
        }

        public static string pathArtoolkitMarkerDir(string markerid) {
            string dir = Path.Combine(pathArtoolkitMarkerDir(), markerid);
            return dir;
        }

        public static string pathArtoolkitMarkerData(string markerid) {
            string dir = Path.Combine(pathArtoolkitMarkerDir(), markerid + "." + CACHE_DATA_EXTENSION);
            return dir;
        }

        public static string pathArtoolkitMarkerFset(string markerid) {
            string dir = pathArtoolkitMarkerDir(markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_MARKER_FSET_EXTENSION);
            return dir;
        }
        
        public static string pathArtoolkitMarkerFset3(string markerid) {
            string dir = pathArtoolkitMarkerDir(markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_MARKER_FSET3_EXTENSION);
            return dir;
        }

        public static string pathArtoolkitMarkerIset(string markerid) {
            string dir = pathArtoolkitMarkerDir(markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_MARKER_ISET_EXTENSION);
            return dir;
        }

        /// <summary>
        /// Audio sits under playback rather than armarker, so id 42 gives cache/playback/42/42.ogg.
        /// </summary>
        public static string pathArtoolkitMarkerAudio(string markerid) {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR);
            dir = Path.Combine(dir, CACHE_PLAYBACK_DIR);
            dir = Path.Combine(dir, markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_AUDIO_EXTENSION);            
            return dir;
        }
        
        /// <summary>
        /// Both extensions are png, so this resolves to exactly the same file as
        /// pathArtoolkitMarkerOverlay.
        /// </summary>
        public static string pathArtoolkitMarkerTattooImage(string markerid) {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR);
            dir = Path.Combine(dir, CACHE_PLAYBACK_DIR);
            dir = Path.Combine(dir, markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_TATTOOIMAGE_EXTENSION);            
            return dir;
        }

        public static string pathArtoolkitMarkerOverlay(string markerid) {
            string dir = Path.Combine(Application.persistentDataPath, CACHE_DIR);
            dir = Path.Combine(dir, CACHE_PLAYBACK_DIR);
            dir = Path.Combine(dir, markerid);
            dir = Path.Combine(dir, markerid + "." + CACHE_OVERLAY_EXTENSION);            
            return dir;
        }
        #endregion path methods
        

        #region admin manager
        
        /// <summary>
        /// Only an exact, case-sensitive match on one of the three role strings counts. A missing
        /// token or role returns false.
        /// </summary>
        public bool userIsAdmin() {
	        if (_myUserData == null || _myUserData.user_role == null) {
	            return false;
	        }
	        return (_myUserData.user_role == "ACTIVATOR" || _myUserData.user_role == "ADMIN" || _myUserData.user_role == "ADMINISTRATOR");
        }
        
        #endregion admin manager


        #region user manager
        
        public void saveLoginToken() {
            saveLoginToken(_myUserData);
        }
        
        /// <summary>
        /// Replaces the in-memory token first, so getLoginToken returns this token from then on.
        /// </summary>
        public void saveLoginToken(LoginToken token) {
            _myUserData = token;
            Storage.SaveData(pathLoginToken(), token);
        }

        /// <summary>
        /// Because loadLoginToken falls back to an empty token, the result is never null.
        /// </summary>
        public LoginToken getLoginToken() {
            if (_myUserData == null) {
                loadLoginToken();
            }
            return _myUserData;
        }

        /// <summary>
        /// When Storage returns null, clearLoginToken deletes the file and puts an empty token in
        /// memory.
        /// </summary>
        public void loadLoginToken() {
            _myUserData = Storage.LoadData<LoginToken>(pathLoginToken());
            if (_myUserData == null) {
                clearLoginToken();
            }
        }

        /// <summary>
        /// Unlike clearAppToken, this does not write the empty token back. The file stays absent
        /// until saveLoginToken is called.
        /// </summary>
        public void clearLoginToken() {
            Storage.ForgetData(pathLoginToken());
            _myUserData = new LoginToken(); // Enable Callers To Assume Never Empty
        }
        
		#endregion user manager

        public AppToken getAppToken() {
            if (_myAppData == null) {
                loadAppToken();
            }
            return _myAppData;
        }
        
        public void loadAppToken() {
            _myAppData = Storage.LoadData<AppToken>(pathAppToken());
            if (_myAppData == null) {
                clearAppToken();
            } 
        }

        /// <summary>
        /// Keeps has_seen_intro across the reset and drops every other field, including the
        /// last-used credentials. When called from loadAppToken after a failed load, _myAppData is
        /// already null, so the flag starts false. The fresh token is saved at once, so a file
        /// exists afterwards.
        /// </summary>
        public void clearAppToken() {
	        bool has_seen_intro = false;
	        
	        if (_myAppData != null) {
		        has_seen_intro = _myAppData.has_seen_intro;
	        }
	        
            Storage.ForgetData(pathAppToken());
            _myAppData = new AppToken(); // Enable Callers To Assume Never Empty
            _myAppData.has_seen_intro = has_seen_intro;
            saveAppToken(_myAppData);
        }

        public void saveAppToken(AppToken token) {
            _myAppData = token;
            Storage.SaveData<AppToken>(pathAppToken(), _myAppData);
        }

        #region credentials
        /// <summary>
        /// Loading first keeps the other stored fields. Both credentials are then overwritten and
        /// the whole token is saved.
        /// </summary>
        public void setLastUsedCredentials(string email, string password) {
            if (_myAppData == null) {
                loadAppToken();
            }
            _myAppData.last_used_email = email;
            _myAppData.last_used_password = password;
            saveAppToken(_myAppData);
        }

        /// <summary>
        /// Both out values are assigned on every path, taken from the app token's stored fields.
        /// </summary>
        public void getLastUsedCredentials(out string email, out string password) {
            if (_myAppData == null) {
                loadAppToken();
            }

            if (_myAppData != null) {
                email = _myAppData.last_used_email;
                password = _myAppData.last_used_password;
            }
            else {
                email = null; password = null;
            }
        }
        #endregion credentials


        public bool getHasSeenIntro() {
            if (_myAppData == null) {
                loadAppToken();
            }
            return _myAppData.has_seen_intro;
        }
        
        /// <summary>
        /// Writes the whole app token, so unsaved changes to other fields are persisted too.
        /// </summary>
        public void setHasSeenIntro(bool has) {
            if (_myAppData == null) {
                loadAppToken();
            }
            _myAppData.has_seen_intro = has;
            saveAppToken(_myAppData);
        }

		#region file cache
        /// <summary>
        /// getCachedFile uses a true result to skip the download. How the hash is compared is up to
        /// Storage.
        /// </summary>
        public bool fileDataWithHashExists(string localpath, string hash) {
			return Storage.CheckValidByteData(localpath, hash);
        }
        
        public void saveFileDataWithHash(string localpath, byte[] data, string hash) {
			Storage.SaveByteData(localpath, data, hash);
        }
        
        #endregion file cache


        #region marker manager

        /// <summary>
        /// Writes to armarker/&lt;id&gt;.smdat, where loadCachedMarkerInfo later finds it.
        /// </summary>
        public void saveMarkerToken(MarkerToken marker) {
            string localpath = pathArtoolkitMarkerData(marker.id.ToString());
            Storage.SaveData<MarkerToken>(localpath, marker);
        }

        /// <summary>
        /// Looks up by number, so only markers whose id text is an integer can be reloaded.
        /// </summary>
        public MarkerToken loadMarkerToken(int id) {
            return Storage.LoadData<MarkerToken>(pathArtoolkitMarkerData(id.ToString()));
        }

        public void forgetMarker(MarkerToken marker) {
            forgetMarker(marker.id_int);
        }

        /// <summary>
        /// Removes the three tracker sets, overlay, audio and the data file for this id. Afterwards
        /// loadCachedMarkerInfo no longer lists the marker, and getCachedMarker fetches its files
        /// again.
        /// </summary>
        public void forgetMarker(int id) {
            Storage.ForgetData(pathArtoolkitMarkerFset(id.ToString()));
            Storage.ForgetData(pathArtoolkitMarkerFset3(id.ToString()));
            Storage.ForgetData(pathArtoolkitMarkerIset(id.ToString()));
            Storage.ForgetData(pathArtoolkitMarkerOverlay(id.ToString()));
            Storage.ForgetData(pathArtoolkitMarkerAudio(id.ToString()));
            Storage.ForgetData(pathArtoolkitMarkerData(id.ToString()));
        }

        public void forgetMarkers(List<MarkerToken> markers) {
            foreach (MarkerToken marker in markers) {
                forgetMarker(marker);
            }
        }

        /// <summary>
        /// A missing tracker set invalidates the whole marker. All its files are forgotten so the
        /// next prefetch fetches them fresh, and the caller gets null. The fset3 and iset loaders
        /// behave the same way.
        /// </summary>
        public byte[] loadMarkerFset(int id) {
            byte[] returnme = Storage.LoadByteData(pathArtoolkitMarkerFset(id.ToString())); 
            if (returnme == null) {
                forgetMarker(id);
            }
            return returnme;
        }

        public byte[] loadMarkerFset3(int id) {
			byte[] returnme = Storage.LoadByteData(pathArtoolkitMarkerFset3(id.ToString())); 
			if (returnme == null) {
				forgetMarker(id);
			}
			return returnme;
		}

        public byte[] loadMarkerIset(int id) {
            byte[] returnme = Storage.LoadByteData(pathArtoolkitMarkerIset(id.ToString()));
			if (returnme == null) {
				forgetMarker(id);
			}
			return returnme;
        }

        /// <summary>
        /// Unlike the tracker loaders, a missing overlay returns null without forgetting the
        /// marker. loadMarkerOgg does the same for audio.
        /// </summary>
        public byte[] loadMarkerPng(int id) {
            return Storage.LoadByteData(pathArtoolkitMarkerOverlay(id.ToString()));
        }

        public byte[] loadMarkerOgg(int id) {
            return Storage.LoadByteData(pathArtoolkitMarkerAudio(id.ToString()));
        }
        
        /// <summary>
        /// Returns the path only. The file may not exist yet.
        /// </summary>
        public string getAudioFilePath(int id) {
            return pathArtoolkitMarkerAudio(id.ToString());
        }

        /// <summary>
        /// Holds in-flight downloads keyed by local path. An entry exists only between starting a
        /// request and its completion, and other coroutines wanting that path poll until it is
        /// removed.
        /// </summary>
        private Dictionary<string, WWW> _downloads = new Dictionary<string, WWW>();

        /// <summary>
        /// Returns null only when Storage gives no listing. Otherwise it keeps files named
        /// &lt;integer&gt;.smdat whose token loads. For example, from 12.smdat, notes.smdat and
        /// 12.fset, only 12 is loaded.
        /// </summary>
        public List<MarkerToken> loadCachedMarkerInfo() {
            List<string> files = Storage.FilesInDirectory(pathArtoolkitMarkerDir());
            if (files == null) {
                return null;
            }
            List<MarkerToken> markers = new List<MarkerToken>();
            foreach (string file in files) {
                int id;
                if (Path.GetExtension(file) == "." + CACHE_DATA_EXTENSION && int.TryParse(Path.GetFileNameWithoutExtension(file), out id)) {
                    MarkerToken marker = loadMarkerToken(id);
                    if (marker != null) {
                        markers.Add(marker);
                    }
                }
            }
            return markers;
        }

        /// <summary>
        /// Checks only that at least one marker token loads, not that its tracker or media files
        /// are present.
        /// </summary>
        public bool isMarkerCacheValid() {
            List<MarkerToken> markers = loadCachedMarkerInfo();
            return markers != null && markers.Count > 0;
        }

        /// <summary>
        /// Markers cached before but absent from the new list, matched by id, lose their .smdat
        /// file. Their tracker and media files are not touched here. Every marker in the new list
        /// is then saved, so the data files mirror that list.
        /// </summary>
        public void cacheMarkerInfo(List<MarkerToken> markers) {
            List<MarkerToken> old = loadCachedMarkerInfo();
            if (old != null) {
                foreach (MarkerToken marker in old) {
                    if (!markers.Exists(m => m.id == marker.id)) {
                        Storage.ForgetData(pathArtoolkitMarkerData(marker.id));
                    }
                }
            }
            foreach (MarkerToken marker in markers) {
                saveMarkerToken(marker);
            }
        }

        /// <summary>
        /// Starts one coroutine per marker, all running at once. Files requested by several of them
        /// are downloaded only once, through _downloads.
        /// </summary>
        public void prefetchMarkers(List<MarkerToken> markers) {
            foreach (MarkerToken marker in markers) {
                StartCoroutine(getCachedMarker(marker));
            }
        }

        // Downloads each of the marker's files whose cached copy does not match its hash, and
        // waits until all of them are in.
        public IEnumerator getCachedMarker(MarkerToken marker) {
            string id = marker.id;
            // Yielding a nested IEnumerator makes Unity run it to completion before continuing.
            // The three tracker sets therefore download one after another.
            if (marker.trackerDatasets != null && marker.trackerDatasets.artoolkit5 != null) {
                MarkerToken_ARtoolkit artoolkit = marker.trackerDatasets.artoolkit5;
                yield return getCachedFile(artoolkit.fset.trackerDataURL, pathArtoolkitMarkerFset(id), artoolkit.fset.trackerDataHash);
                yield return getCachedFile(artoolkit.fset3.trackerDataURL, pathArtoolkitMarkerFset3(id), artoolkit.fset3.trackerDataHash);
                yield return getCachedFile(artoolkit.iset.trackerDataURL, pathArtoolkitMarkerIset(id), artoolkit.iset.trackerDataHash);
            }
            // Only the first overlay entry is cached. Any later entries in overlayData are
            // ignored.
            if (marker.overlayData != null && marker.overlayData.Length > 0 && marker.overlayData[0].overlayFile != null) {
                MarkerToken_OverlayFile overlay = marker.overlayData[0].overlayFile;
                yield return getCachedFile(overlay.overlayURL, pathArtoolkitMarkerOverlay(id), overlay.overlayHash);
            }
            if (marker.audioFile != null) {
                yield return getCachedFile(marker.audioFile.audioURL, pathArtoolkitMarkerAudio(id), marker.audioFile.audioHash);
            }
        }

        private IEnumerator getCachedFile(string url, string localpath, string hash) {
            // An empty URL, or a cached copy that already matches the hash, ends the coroutine
            // without a request.
            if (string.IsNullOrEmpty(url) || fileDataWithHashExists(localpath, hash)) {
                yield break;
            }
            if (_downloads.ContainsKey(localpath)) {
                // already on its way: wait for it
                while (_downloads.ContainsKey(localpath)) {
                    yield return null;
                }
                // Ends without checking whether the other download succeeded, so on failure this
                // caller also finishes with no file.
                yield break;
            }
            WWW download = new WWW(url);
            // Registered before the first yield, so a coroutine started in the same frame sees the
            // request and waits instead of issuing its own.
            _downloads[localpath] = download;
            yield return download;
            // Removed before the result is checked, so waiting coroutines resume on success and
            // failure alike.
            _downloads.Remove(localpath);
            // Success needs no error and a STATUS header containing " 200", the status line
            // Unity's WWW reports, such as "HTTP/1.1 200 OK". Any other outcome is logged and
            // nothing is written.
            if (download.error != null || !download.responseHeaders.ContainsKey("STATUS") || !download.responseHeaders["STATUS"].Contains(" 200")) {
                SM_Debug.LogError("CacheManager: download failed: " + url + " " + download.error);
            } else {
                saveFileDataWithHash(localpath, download.bytes, hash);
            }
            download.Dispose();
        }

        #endregion marker manager


        #region voucher

        public void saveVouchers() {
            foreach (TattooVoucherInfo info in _tattooVoucherList) {
                saveVoucher (info);
            }
        }

        /// <summary>
        /// Reloads from disk on every call, then returns the live list itself rather than a copy.
        /// </summary>
        public List<TattooVoucherInfo> getVouchers() {
            loadVouchers();
            return _tattooVoucherList;
        }

        /// <summary>
        /// Each file name without its extension is a purchase token, which loadVoucher turns back
        /// into a path.
        /// </summary>
        public void loadVouchers() {
            List<string> uuids = Storage.FilesInDirectory(pathTattooVoucherDir());
            if (uuids != null) {
                foreach (string uuid in uuids) {
                    loadVoucher(Path.GetFileNameWithoutExtension(uuid));
                }
            }
        }

        /// <summary>
        /// Deletes every voucher file in the folder, then empties the in-memory list.
        /// </summary>
        public void forgetVouchers() {
            List<string> uuids = Storage.FilesInDirectory(pathTattooVoucherDir());
            if (uuids != null) {
                foreach (string uuid in uuids) {
                    forgetVoucher(Path.GetFileNameWithoutExtension(uuid));
                }
            }
            _tattooVoucherList.Clear();
        }

        /// <summary>
        /// A match needs a non-empty purchasetoken plus equal storeid. A voucher with an empty
        /// token is always appended. On a match, the listed entry's fields are updated in place,
        /// and mytattooinfo is saved to &lt;purchasetoken&gt;.smdat. For example, {A, store 1,
        /// redeemed true} updates an existing {A, store 1} entry and overwrites A.smdat.
        /// </summary>
        public void updateVoucher(TattooVoucherInfo mytattooinfo) {

            bool found = false;
            foreach (TattooVoucherInfo info in _tattooVoucherList) {
                if (!string.IsNullOrEmpty(mytattooinfo.purchasetoken) && 
                    info.purchasetoken == mytattooinfo.purchasetoken && 
                    info.storeid == mytattooinfo.storeid) 
                {
                    info.voucherid = mytattooinfo.voucherid;
					info.is_redeemed = mytattooinfo.is_redeemed;
					info.tattooid = mytattooinfo.tattooid;
                    info.storeid = mytattooinfo.storeid;
                    found = true;
                    break;                 
                }
			}
            
			if (!found) {
				_tattooVoucherList.Add(mytattooinfo);
			}
			saveVoucher(mytattooinfo);
        }

        public void saveVoucher(TattooVoucherInfo info) {
            Storage.SaveData<TattooVoucherInfo>(pathTattooVoucher(info), info);
        }

        /// <summary>
        /// Skips a voucher whose purchasetoken is already listed, so in-memory entries win over the
        /// file.
        /// </summary>
        public void loadVoucher(string uuid) {
            TattooVoucherInfo info = Storage.LoadData<TattooVoucherInfo>(pathTattooVoucher(uuid));
            if (info != null && !voucherListContains(info)) {
                _tattooVoucherList.Add(info);
            }
        }

        public void forgetVoucher(string uuid) {
            Storage.ForgetData(pathTattooVoucher(uuid));
        }
        
        /// <summary>
        /// Compares purchasetoken only, while updateVoucher also requires a matching storeid.
        /// </summary>
        public bool voucherListContains(TattooVoucherInfo info) {
            foreach (TattooVoucherInfo vinfo in _tattooVoucherList) {
                if (vinfo.purchasetoken == info.purchasetoken) {
                    return true;
                }
            }
            return false;
        }

        #endregion voucher
    }

}
