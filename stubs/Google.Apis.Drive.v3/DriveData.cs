// Stand-in for Google.Apis.Drive.v3, which NuGet does not serve here: the Drive v3 resources, with the fields
// GarraLor Backup reads and writes.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data;

public class File : IDirectResponseSchema
{
    [JsonProperty("id")]
    public virtual string Id { get; set; }

    [JsonProperty("name")]
    public virtual string Name { get; set; }

    [JsonProperty("mimeType")]
    public virtual string MimeType { get; set; }

    [JsonProperty("description")]
    public virtual string Description { get; set; }

    [JsonProperty("parents")]
    public virtual IList<string> Parents { get; set; }

    [JsonProperty("appProperties")]
    public virtual IDictionary<string, string> AppProperties { get; set; }

    [JsonProperty("trashed")]
    public virtual bool? Trashed { get; set; }

    /// <summary>Bytes; Drive sends it as a string.</summary>
    [JsonProperty("size")]
    public virtual long? Size { get; set; }

    /// <summary>
    /// Bound straight to createdTime here; the library binds createdTime to a raw string and
    /// derives this property from it.
    /// </summary>
    [JsonProperty("createdTime")]
    public virtual DateTimeOffset? CreatedTimeDateTimeOffset { get; set; }

    [JsonProperty("ownedByMe")]
    public virtual bool? OwnedByMe { get; set; }

    [JsonProperty("owners")]
    public virtual IList<User> Owners { get; set; }

    public virtual string ETag { get; set; }
}

public class FileList : IDirectResponseSchema
{
    /// <summary>
    /// An empty list here by default; the library's class leaves it null.
    /// </summary>
    [JsonProperty("files")]
    public virtual IList<File> Files { get; set; } = new List<File>();

    [JsonProperty("nextPageToken")]
    public virtual string NextPageToken { get; set; }

    public virtual string ETag { get; set; }
}

public class About : IDirectResponseSchema
{
    [JsonProperty("user")]
    public virtual User User { get; set; }

    public virtual string ETag { get; set; }
}

public class User : IDirectResponseSchema
{
    [JsonProperty("emailAddress")]
    public virtual string EmailAddress { get; set; }

    [JsonProperty("displayName")]
    public virtual string DisplayName { get; set; }

    public virtual string ETag { get; set; }
}
