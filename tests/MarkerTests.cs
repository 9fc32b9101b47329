using System.IO;
using Xunit;
using britevex;
using britevex.backpack;

namespace Tests
{
	public class MarkerTests
	{
		[Fact]
		public void Start_fetches_public_markers_caches_their_files_and_adds_them_to_ARToolKit()
		{
			using AppScene app = new AppScene();
			app.WaitForMarkers(2);
			Assert.Contains("GET /tattoos/filter/public", app.Log);
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerFset("1")));
			Assert.True(File.Exists(CacheManager.pathArtoolkitMarkerAudio("2")));
			Assert.DoesNotContain(TattooEngine.theTattooEngine.getActiveMarkers(), m => m.id == "3");
			ARMarker marker = app.Find("AROrigin").GetComponent<AROrigin>().getMarkerByID("1");
			Assert.Equal(MarkerType.NFT, marker.MarkerType);
			Assert.Equal("1", marker.NFTDataName);
			Assert.NotNull(marker.GetComponent<SMEventReceiver>());
			Assert.Equal("1", marker.GetComponent<ARTrackedObject>().MarkerTag);
		}
	}
}
