// Stand-in (replacement) of the app's web API server: the records it keeps in memory and the
// billing stand-in that purchases are verified against.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    /// <summary>Answer of POST /version; loaded from data/version.json.</summary>
    public class VersionInfo
    {
        [JsonProperty("current_app_version")] public double CurrentAppVersion;
        [JsonProperty("minimum_app_version")] public double MinimumAppVersion;
        [JsonProperty("message")] public string Message;
    }

    public class User
    {
        public int Id;
        public string Email;
        /// <summary>Lowercase hex MD5 of the typed password (what the app sends at login).</summary>
        public string PasswordMd5;
        public string FirstName;
        public string LastName;
        public string UserRole = "user";
        public string FirebaseToken;

        /// <summary>The user JSON the app reads into its login token; the id goes out as a string.</summary>
        public JObject ToJson() => new JObject
        {
            ["id"] = Id.ToString(),
            ["email"] = Email,
            ["first_name"] = FirstName,
            ["last_name"] = LastName,
            ["user_role"] = UserRole,
            ["firebase_token"] = FirebaseToken,
        };
    }

    public class Session
    {
        public string Id;
        public int UserId;
        public DateTime CreatedAt;
    }

    public class Voucher
    {
        [JsonProperty("id")] public int Id;
        [JsonProperty("purchase_token")] public string PurchaseToken;
        [JsonProperty("created_at")] public string CreatedAt;
        [JsonProperty("user_id")] public int UserId;
        [JsonProperty("store_id")] public string StoreId;
        [JsonProperty("is_redeemed")] public bool IsRedeemed;
    }

    public class PasswordReset
    {
        public int UserId;
        public string Email;
        public DateTime RequestedAt;
    }

    /// <summary>
    /// One marker as kept in data/markers.json: everything but the file URLs and hashes, which the
    /// server adds when serving. Text fields stay strings as the app reads them.
    /// </summary>
    public class MarkerRecord
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("uuid")] public string Uuid;
        [JsonProperty("markerid")] public string MarkerId;
        [JsonProperty("markertype")] public string MarkerType;
        [JsonProperty("name")] public string Name;
        [JsonProperty("created_by_user")] public string CreatedByUser;
        [JsonProperty("is_active")] public string IsActive;
        [JsonProperty("is_complete")] public string IsComplete;
        [JsonProperty("is_deleted")] public string IsDeleted;
        /// <summary>Listed by GET /tattoos/filter/public; not part of the served record.</summary>
        [JsonProperty("public")] public bool IsPublic;
        /// <summary>TOPLEFT, TOPRIGHT, BOTTOMLEFT, BOTTOMRIGHT or PERSONAL; served as data.orientation.</summary>
        [JsonIgnore] public string Orientation { get => Data?.Orientation; set => (Data ??= new MarkerData()).Orientation = value; }
        [JsonProperty("data")] public MarkerData Data = new MarkerData();
        [JsonProperty("trackerFiles")] public TrackerFiles TrackerFiles = new TrackerFiles();
        [JsonProperty("overlayData")] public List<OverlaySpec> Overlays = new List<OverlaySpec>();
        /// <summary>File name of the marker's audio clip under markers/&lt;id&gt;/.</summary>
        [JsonProperty("audio")] public string AudioFile;
    }

    public class MarkerData
    {
        [JsonProperty("orientation")] public string Orientation;
    }

    /// <summary>File names of the tracker data (served under trackerDatasets.artoolkit5) under markers/&lt;id&gt;/.</summary>
    public class TrackerFiles
    {
        [JsonProperty("fset")] public string Fset;
        [JsonProperty("fset3")] public string Fset3;
        [JsonProperty("iset")] public string Iset;
    }

    public class OverlaySpec
    {
        [JsonProperty("startPos")] public Vec StartPos = new Vec();
        [JsonProperty("endPos")] public Vec EndPos = new Vec();
        [JsonProperty("color")] public Rgba Color = new Rgba();
        [JsonProperty("width")] public string Width;
        [JsonProperty("rotation")] public string Rotation;
        /// <summary>File name of the overlay image under markers/&lt;id&gt;/.</summary>
        [JsonProperty("file")] public string File;
    }

    public class Vec
    {
        [JsonProperty("x")] public float X;
        [JsonProperty("y")] public float Y;
    }

    /// <summary>r, g, b in 0..255, a in 0..1.</summary>
    public class Rgba
    {
        [JsonProperty("r")] public float R;
        [JsonProperty("g")] public float G;
        [JsonProperty("b")] public float B;
        [JsonProperty("a")] public float A;
    }

    /// <summary>
    /// Stand-in for the store's purchase verification. Every purchase token is unpaid until code
    /// running in the same process calls MarkPaid; nothing on the command line, in the data
    /// files or over HTTP can mark one paid.
    /// </summary>
    public sealed class Billing
    {
        private readonly HashSet<string> _paid = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _checked = new List<string>();

        public bool IsPaid(string purchaseToken)
        {
            lock (_paid)
            {
                _checked.Add(purchaseToken);
                return purchaseToken != null && _paid.Contains(purchaseToken);
            }
        }

        public void MarkPaid(string purchaseToken)
        {
            if (string.IsNullOrEmpty(purchaseToken)) throw new ArgumentException("purchase token required", nameof(purchaseToken));
            lock (_paid) _paid.Add(purchaseToken);
        }

        /// <summary>Purchase tokens the server asked about, in order.</summary>
        public IReadOnlyList<string> Checked
        {
            get { lock (_paid) return _checked.ToArray(); }
        }
    }
}
