/*
 * End-to-end marker tests start the app in an AppScene, close the tutorial, wait for markers and
 * then feed it events through Do, such as marker found or lost, taps, pauses and database writes.
 * Each test checks the shared log text, the marker files cached on disk, the ARToolKit origin and
 * the TattooEngine singleton. Restart starts the app again inside the same scene, so files cached
 * by the first start are still there for the second. Each scene is disposed by its using
 * declaration when the test ends. The helpers at the bottom read engine fields that have no public
 * getter by reflection, looking them up by field name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using britevex;
using britevex.backpack;
using britevex.playback;
using britevex.types;

namespace Tests
{
	public class MarkerTests
	{
		/// <summary>
		/// A first start asks only for the public list, caches each marker's files and registers
		/// every active marker with the AR origin as an NFT marker tagged with its id.
		/// </summary>
		[Fact]
		public void Start_fetches_public_markers_caches_their_files_and_adds_them_to_ARToolKit()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			Assert.Contains("GET /tattoos/filter/public", app.Log);
			Assert.Contains("ARController: ARToolKit started", app.Log);
			// The four states must appear in this order in one log. Each search begins where the
			// last match was found.
			AssertInOrder(app.Log, "state MARKER_READY", "state MARKER_FETCH", "state MARKER_LOAD", "state MARKER_PLAYBACK");
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerFset("1")));
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerAudio("1")));
			// The server also holds a marker with id 3, but it never becomes active.
			Assert.DoesNotContain(TattooEngine.theTattooEngine.getActiveMarkers(), m => m.id == "3");
			ARMarker marker = app.Find("AROrigin").GetComponent<AROrigin>().getMarkerByID("1");
			// The marker's NFT data name and tracked-object tag are both its id. It also gets an
			// SMEventReceiver, which later reports tracking.
			Assert.Equal(MarkerType.NFT, marker.MarkerType);
			Assert.Equal("1", marker.NFTDataName);
			Assert.NotNull(marker.GetComponent<SMEventReceiver>());
			Assert.Equal("1", marker.GetComponent<ARTrackedObject>().MarkerTag);
		}

		[Fact]
		public void Overlay_numbers_are_read_with_a_dot_under_a_comma_decimal_locale()
		{
			// Under a culture that uses a comma as its decimal separator, a culture-sensitive
			// parse would not return 2.5f. The body runs inside that culture to prove the overlay
			// numbers are read with a dot.
			AppScene.UnderCommaLocale(() =>
			{
				using AppScene app = new AppScene();
				DismissTutorial(app);
				app.WaitForMarkers(1);
				MarkerToken_OverlayData overlay = TattooEngine.theTattooEngine.getActiveMarkers()[0].overlayData[0];
				Assert.Equal(2.5f, overlay.width_float);
			});
		}

		[Fact]
		public void Restart_fetches_all_markers_and_downloads_only_the_files_whose_hash_changed()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			// Count counts matching log lines, so the first start made exactly one tattoo-list
			// request.
			Assert.Equal(1, app.Count("GET /tattoos/"));
			// Copying marker 2's overlay over marker 1's on the server changes only that file's
			// hash.
			byte[] newOverlay = app.Server.GetMarkerFile("2", "overlay.png");
			app.Server.SetMarkerFile("1", "overlay.png", newOverlay);

			app.Restart();
			app.WaitForMarkers(2);
			Assert.Contains("GET /tattoos/all", app.Log);
			// The overlay is downloaded twice: once at first start and again because its hash
			// changed. The fset and iset files are downloaded only once, because their cached
			// hashes still match. The trailing space keeps the fset count from also matching
			// longer file names that begin the same way.
			Assert.Equal(2, app.Count("GET /files/markers/1/overlay.png"));
			Assert.Equal(1, app.Count("GET /files/markers/1/1.fset "));
			Assert.Equal(1, app.Count("GET /files/markers/1/1.iset"));
			Assert.Equal(newOverlay, File.ReadAllBytes(CacheManager.pathArtoolkitMarkerOverlay("1")));
			// Each cached file has a ".hash" file next to it holding the MD5 hex of its bytes.
			// Restart compares this value with the hash the server reports.
			Assert.Equal(ApiServer.Server.Md5Hex(newOverlay), File.ReadAllText(CacheManager.pathArtoolkitMarkerOverlay("1") + ".hash"));
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerAudio("2")));
			Assert.DoesNotContain(TattooEngine.theTattooEngine.getActiveMarkers(), m => m.id == "3");
		}

		/// <summary>
		/// A found marker first shows the spinner at the playback mesh. Once the spinner has
		/// shrunk, the audio plays, the scan bar crosses the waveform, and everything is torn down
		/// when the audio ends.
		/// </summary>
		[Fact]
		public void Scanning_a_marker_spins_then_plays_its_audio_along_the_scan_bar_and_returns_to_idle()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			// the camera sees the marker away from the origin, turned
			Transform markerTransform = app.Get<AROrigin>("AROrigin").getMarkerByID("1").transform;
			markerTransform.position = new Vector3(10, 20, 300);
			markerTransform.rotation = Quaternion.Euler(0, 30, 0);
			Assert.Equal("marker 1 found", app.Do("marker 1 found"));
			GameObject spinner = TattooEngine.theTattooEngine.spinningAnimationObject;
			app.Until(() => spinner.activeSelf, "spinner");
			SoundWave playback = Playback();
			// a quarter of the 80 mm marker toward the corner opposite its TOPLEFT placement, tilted
			Transform parent = playback.playbackParentObject.transform;
			Assert.Same(markerTransform, parent.parent);
			// The == operator is used instead of Assert.Equal because Unity's Vector3 comparison
			// allows a small tolerance. The message shows the actual position if the check fails.
			Assert.True(parent.localPosition == new Vector3(20, 20, 0), parent.localPosition.ToString());
			// A -90 degree turn about x lays the playback plane onto the marker.
			Assert.Equal(Quaternion.Euler(-90, 0, 0), parent.localRotation);
			Assert.Equal(playback.getMeshPosition(), spinner.transform.position);
			float fullScale = spinner.transform.localScale.x;
			// The view_item analytics event is not logged while the spinner is still shrinking. It
			// is logged only when playback really starts.
			app.Until(() => spinner.transform.localScale.x < fullScale / 2, "spinner shrinking");
			Assert.DoesNotContain("Analytics event: view_item", app.Log);

			app.WaitForLog("Analytics event: view_item item_id=1");
			Assert.False(spinner.activeSelf);
			// Lengths are compared to one decimal place. With the 3.0 s clip and 96x24 mask of
			// marker 2, the mask has 32 pixels of width per second of audio (64/2.0 and 96/3.0),
			// and its height is a quarter of its width.
			Assert.Equal(2.0f, playback.audioClip.length, 1);
			Assert.Equal((64, 16), (playback.waveformMask.width, playback.waveformMask.height));
			AudioSource source = playback.playbackRootObject.GetComponent<AudioSource>();
			Assert.True(source.isPlaying);
			(Transform bar, Vector3 start, Vector3 end) = ScanBar(playback);
			Assert.True(start.x < end.x);
			// Both conditions must hold together, so the bar's movement is checked against the
			// audio position (past 1 s of the 2 s clip) and not against elapsed frames.
			app.Until(() => bar.localPosition.x > (start.x + end.x) / 2 && source.time > 1f, "scan bar past the middle");
			app.Until(() => bar.localPosition.x > end.x - (end.x - start.x) / 10, "scan bar at the end");

			// When the audio ends, the engine logs this line, destroys the playback and drops
			// tracking. Only one view_item event was logged for the whole scan.
			app.WaitForLog("stopping active, no activeplayback");
			// The == operator is used instead of Assert.Null so a destroyed Unity object still
			// counts as null.
			Assert.True(playback == null);
			Assert.Null(Playback());
			Assert.False(SMEventReceiver.isTracking());
			Assert.Equal(1, app.Count("Analytics event: view_item"));
		}

		/// <summary>
		/// Losing the marker stops playback within two frames and logs a different line from the
		/// end-of-audio stop. Each marker then plays its own clip.
		/// </summary>
		[Fact]
		public void Losing_the_marker_stops_at_once_and_each_of_two_markers_plays_its_own_audio()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			app.Restart();
			app.WaitForMarkers(2);

			app.Do("marker 2 found");
			app.WaitForLog("Analytics event: view_item item_id=2");
			SoundWave playback = Playback();
			Assert.Equal(3.0f, playback.audioClip.length, 1);
			Assert.Equal((96, 24), (playback.waveformMask.width, playback.waveformMask.height));
			app.Do("marker 2 lost");
			// Two frames are enough for the lost event to be handled and the playback destroyed.
			EngineHost.Frame();
			EngineHost.Frame();
			Assert.True(playback == null);
			Assert.Contains("stop Active, no tracking", app.Log);

			app.Do("marker 1 found");
			app.WaitForLog("Analytics event: view_item item_id=1");
			Assert.Equal(2.0f, Playback().audioClip.length, 1);
			Assert.Equal(64, Playback().waveformMask.width);
		}

		[Fact]
		public void Six_quick_taps_show_the_debug_overlay_and_one_tap_asks_for_autofocus()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			// Six taps in quick succession open the debug overlay, which lists the loaded and
			// tracked markers.
			for (int i = 0; i < 6; i++)
				app.Do("tap CanvasController Action_HandleCenterScreenClicks");
			app.Until(() => app.Active("DebugOverlay"), "debug overlay");
			app.Do("marker 1 found");
			app.Until(() => app.Text("DebugOverlay_Tracked") == "Tracking Object: 1", "tracked marker shown");
			Assert.Equal("ArToolkit 5.3.2 Loaded - Running", app.Text("DebugOverlay_Status"));
			Assert.Equal("Markers Loaded: 1 (1) ", app.Text("DebugOverlay_Trackables"));
			Assert.Equal("1, ", app.Text("DebugOverlay_TrackableList"));
			// The six quick taps do not ask for autofocus. The tap after them does, and the
			// overlay stays open.
			Assert.DoesNotContain("ARController: autofocus", app.Log);

			app.Do("tap CanvasController Action_HandleCenterScreenClicks");
			app.WaitForLog("ARController: autofocus");
			Assert.True(app.Active("DebugOverlay"));
		}

		[Fact]
		public void Menu_and_app_pause_hold_tracking_once_in_playback_and_capture_mode_toggles()
		{
			using AppScene app = new AppScene();
			// the first-run tutorial asks for the pause while the engine is still starting
			app.Until(() => TattooEngine.theTattooEngine.isPaused(), "tutorial pause");
			// The engine has already reached the playback state while the tutorial holds the
			// pause.
			Assert.Contains("state MARKER_PLAYBACK", app.Log);
			DismissTutorial(app);
			Assert.False(TattooEngine.theTattooEngine.isPaused());
			app.WaitForMarkers(1);

			// While the menu is open, tracking is paused, so a found marker does not start the
			// spinner. Closing the menu resumes tracking and the held detection then starts it.
			app.Do("tap CanvasController Action_HideOrShowMenu");
			Assert.True(TattooEngine.theTattooEngine.isPaused());
			app.Do("marker 1 found");
			app.Do("wait 0.5");
			Assert.DoesNotContain("starting spinning animation", app.Log);
			app.Do("tap CanvasController Action_HideOrShowMenu");
			Assert.False(TattooEngine.theTattooEngine.isPaused());
			app.WaitForLog("starting spinning animation");

			// Pausing the app drops the active playback. Resuming returns the engine to the
			// playback state.
			app.Do("pause on");
			Assert.True(TattooEngine.theTattooEngine.isPaused());
			Assert.Null(Playback());
			app.Do("pause off");
			Assert.Equal("MARKER_PLAYBACK", State());

			app.Do("marker 1 lost");
			app.Do("wait 0.2");
			// In capture mode a found marker starts no playback, so the spinner count stays at 1
			// until the mode is toggled back to playback.
			app.Do("tap CanvasController Action_ShowOrHideTattooCreationWindow");
			Assert.Equal("MARKER_CAPTURE", State());
			app.Do("marker 1 found");
			app.Do("wait 0.5");
			Assert.Equal(1, app.Count("starting spinning animation"));
			app.Do("tap CanvasController Action_ShowOrHideTattooCreationWindow");
			Assert.Equal("MARKER_PLAYBACK", State());
			app.Until(() => app.Count("starting spinning animation") == 2, "playback after capture mode");
		}

		[Fact]
		public void Refresh_event_replaces_the_marker_with_its_record_and_files_from_the_server()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			// The refresh event is written only after the Firebase listener is running, so the
			// listener can see the write.
			app.WaitForLog("Firebase logged in and listening");
			AROrigin origin = app.Get<AROrigin>("AROrigin");
			ARMarker before = origin.getMarkerByID("1");
			byte[] newAudio = app.Server.GetMarkerFile("2", "audio.ogg");
			app.Server.SetMarkerFile("1", "audio.ogg", newAudio);
			string uuid = TattooEngine.theTattooEngine.getActiveMarkers().Single(m => m.id == "1").uuid;
			string uid = UserController.theUserController.getLoginToken().id;

			// The command writes an events array under the user's node. The event's data is the
			// marker's uuid, and for_mobile is appended by the two calls that follow.
			string events = "db /production/users/" + uid + "/events [{\"event_name\":\"refresh_marker\",\"data\":\"" + uuid + "\",\"for_mobile\":";
			// an event not meant for the phone is left alone
			app.Do(events + "false}]");
			app.Do("wait 0.5");
			// With for_mobile false, no marker is fetched again and the event stays in the
			// database.
			Assert.Equal(1, app.Count("GET /tattoos/"));
			Assert.Contains("refresh_marker", Firebase.Database.FirebaseDatabase.DumpJson("/production/users/" + uid));

			// With for_mobile true, the marker object is destroyed and rebuilt from a second list
			// request and the new server files. The event is removed from the user node, while
			// app_version stays.
			app.Do(events + "true}]");
			app.WaitForMarkers(2);
			Assert.True(before == null);
			Assert.NotNull(origin.getMarkerByID("1"));
			Assert.Equal(2, app.Count("GET /tattoos/"));
			Assert.Equal(newAudio, File.ReadAllBytes(CacheManager.pathArtoolkitMarkerAudio("1")));
			string user = Firebase.Database.FirebaseDatabase.DumpJson("/production/users/" + uid);
			Assert.Contains("app_version", user);
			Assert.DoesNotContain("refresh_marker", user);

			app.Do("marker 1 found");
			app.WaitForLog("Analytics event: view_item item_id=1");
			// Marker 1 now plays the 3 s audio copied from marker 2.
			Assert.Equal(3.0f, Playback().audioClip.length, 1);
		}

		[Fact]
		public void Login_and_logout_forget_the_cached_marker_files_and_fetch_again()
		{
			using AppScene app = new AppScene();
			DismissTutorial(app);
			app.WaitForMarkers(1);
			// Logging in empties the marker cache, so the fset file is downloaded a second time
			// and the public list is requested again. Logging out does the same a third time.
			app.RegisterOnServer("ann@example.com", "secret1");
			app.LogIn("ann@example.com", "secret1");
			app.Until(() => app.Count("GET /files/markers/1/1.fset ") == 2, "files fetched again after login");
			app.WaitForMarkers(1);
			Assert.Equal(2, app.Count("GET /tattoos/filter/public"));

			app.Do("tap LoginEngine Action_Logout");
			app.Until(() => app.Count("GET /files/markers/1/1.fset ") == 3, "files fetched again after logout");
			app.WaitForMarkers(1);
			Assert.Equal(3, app.Count("GET /tattoos/filter/public"));
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerFset("1")));
		}

		/// <summary>
		/// The tutorial is closed by its hide handler. The helper then waits until its parent
		/// object is inactive.
		/// </summary>
		static void DismissTutorial(AppScene app)
		{
			app.Do("tap TutorialCanvasController TutorialStartHiding");
			app.Until(() => !app.Active("TutorialParent"), "tutorial hidden");
		}

		/// <summary>
		/// Each search starts at the index of the previous match and not after it, so a repeated
		/// text can match the same place twice. For example, with log "a b" and texts ("a","b"), at
		/// becomes 0 and then 2. With ("b","a"), the search for "a" from 2 returns -1 and the
		/// assert fails.
		/// </summary>
		static void AssertInOrder(string log, params string[] texts)
		{
			int at = 0;
			foreach (string text in texts)
			{
				at = log.IndexOf(text, at, StringComparison.Ordinal);
				Assert.True(at >= 0, text + " missing or out of order");
			}
		}

		// TattooEngine's playback and state have no public getter.
		static SoundWave Playback()
		{
			// The null check returns a real null for an object that only compares equal to null,
			// as a destroyed Unity object does. That lets callers use Assert.Null.
			SoundWave playback = (SoundWave)Private(TattooEngine.theTattooEngine, "activePlayback");
			return playback == null ? null : playback;
		}

		static string State()
		{
			// ToString gives the engine state's name, for example MARKER_PLAYBACK.
			return Private(TattooEngine.theTattooEngine, "tattooEngineState").ToString();
		}

		static (Transform, Vector3, Vector3) ScanBar(SoundWave playback)
		{
			// The scan bar is a private object inside the playback. Its bar object, start position
			// and end position are read from it one after another.
			object bar = Private(playback, "scanBar");
			return (((GameObject)Private(bar, "barObject")).transform, (Vector3)Private(bar, "startPos"), (Vector3)Private(bar, "endPos"));
		}

		static object Private(object target, string field)
		{
			// The field is looked up by name on the target's runtime type, public or not. A
			// missing name makes GetField return null, so the call that follows throws.
			return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
		}
	}
}
