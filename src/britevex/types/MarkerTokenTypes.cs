/*
 * Holds the serializable records that describe one marker: its ids, flags, file links with hashes,
 * overlay drawing data and placement orientation. Several values arrive as strings, and
 * fixStringValues parses them into the typed id_int, *_bool and *_float fields. The file accessors
 * look up cached data by id_int, so fixStringValues must run before them for the lookup to use the
 * parsed id.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using britevex.backpack;

namespace britevex.types
{
[System.Serializable]
public class MarkerToken
{
	public string uuid;
	public string markerid;
	public string markertype;
	public string name;
	public string id;
	public int id_int;
	public string created_by_user;
	public string is_active;
	public string is_complete;
	public string is_deleted;
	public bool is_active_bool;
	public bool is_complete_bool;
	public bool is_deleted_bool;

	public string pdfURL;
	public string tattooImageURL;
	public string imageURL;

	public MarkerToken_TrackerDatasets trackerDatasets;
	public MarkerToken_OverlayData[] overlayData;
	public MarkerToken_AudioFile audioFile;
	public MarkerTokenData data;

	//	Other functions
	public byte[] getOverlayFileData()
	{
		// Cache lookups use id_int, which stays 0 unless fixStringValues or other code has set it.
		return CacheManager.theCacheManager.loadMarkerPng(id_int);
	}

	public byte[] getAudioFileData()
	{
		return CacheManager.theCacheManager.loadMarkerOgg(id_int);
	}

	public string getAudioFilePath()
	{
		return CacheManager.theCacheManager.getAudioFilePath(id_int);
	}

	public void fixStringValues()
	{
		// An empty or null string leaves its typed field unchanged. A failed parse logs an error,
		// and TryParse stores 0 or false.
		if(!String.IsNullOrEmpty(id))
		{
			if(!int.TryParse(id, out id_int))
				SM_Debug.LogError("Can't read id string for MarkerToken: "+id);
		}

		if(!String.IsNullOrEmpty(is_active))
		{
			// Boolean.TryParse accepts "true" or "false" in any case, with optional surrounding
			// whitespace. A value such as "1" fails and is logged.
			if(!Boolean.TryParse(is_active, out is_active_bool))
				SM_Debug.LogError("Can't read is_active string for MarkerToken: "+id);
		}

		if(!String.IsNullOrEmpty(is_complete))
		{
			if(!Boolean.TryParse(is_complete, out is_complete_bool))
				SM_Debug.LogError("Can't read is_complete string for MarkerToken: "+id);
		}

		if(!String.IsNullOrEmpty(is_deleted))
		{
			if(!Boolean.TryParse(is_deleted, out is_deleted_bool))
				SM_Debug.LogError("Can't read is_deleted string for MarkerToken: "+id);
		}

		// Null overlay arrays and null entries are skipped instead of being parsed.
		if(overlayData != null)
			foreach(MarkerToken_OverlayData overlay in overlayData)
				if(overlay != null)
				{
					if(!String.IsNullOrEmpty(overlay.width))
						if (!Single.TryParse(overlay.width, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out overlay.width_float))
							SM_Debug.LogError("Can't read OverlayData.width string for MarkerToken: "+overlay.width);

					if(!String.IsNullOrEmpty(overlay.rotation))
						if (!Single.TryParse(overlay.rotation, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out overlay.rotation_float))
							SM_Debug.LogError("Can't read OverlayData.rotation string for MarkerToken: "+overlay.rotation);
				}
	}
}

[System.Serializable]
public class MarkerToken_OverlayData
{
	public MarkerToken_Vector endPos;
	public MarkerToken_Vector startPos;
	public MarkerToken_Color color;
	public MarkerToken_OverlayFile overlayFile;
	public string width;
	public float width_float;
	public string rotation;
	public float rotation_float;

}

/// <summary>
/// Corner to place the tattoo at, or PERSONAL. Stored in MarkerTokenData.orientation.
/// </summary>
public enum TattooPlacementOrientation
{
	TOPLEFT,
	TOPRIGHT,
	BOTTOMLEFT,
	BOTTOMRIGHT,
	PERSONAL,
}

[System.Serializable]
public class MarkerTokenData
{
	public TattooPlacementOrientation orientation;
}

[System.Serializable]
public class MarkerToken_Color
{
	public float r;
	public float g;
	public float b;
	public float a;
}

[System.Serializable]
public class MarkerToken_Vector
{
	public float x;
	public float y;
}

[System.Serializable]
public class MarkerToken_TrackerDatasets
{
	public MarkerToken_ARtoolkit artoolkit5;
}

[System.Serializable]
public class MarkerToken_ARtoolkit
{
	public MarkerToken_ARToolkitFile fset;
	public MarkerToken_ARToolkitFile fset3;
	public MarkerToken_ARToolkitFile iset;
}

[System.Serializable]
public class MarkerToken_ARToolkitFile
{
	/// <summary>
	/// Each downloadable file is described by a hash and a URL pair, as are the audio and overlay
	/// files below.
	/// </summary>
	public string trackerDataHash;
	public string trackerDataURL;
}

[System.Serializable]
public class MarkerToken_AudioFile
{
	public string audioHash;
	public string audioURL;
}

[System.Serializable]
public class MarkerToken_OverlayFile
{
	public string overlayHash;
	public string overlayURL;
}
}
