// Stand-in for Google.Apis.Drive.v3, which NuGet does not serve here: only what GarraLor Backup calls,
// built on the served Google.Apis package, making the real Drive v3 REST calls.
using Google.Apis.Services;

namespace Google.Apis.Drive.v3;

/// <summary>The Drive v3 service: its address, the OAuth scopes and the resources the program uses.</summary>
public class DriveService : BaseClientService
{
    public DriveService(Initializer initializer) : base(initializer)
    {
        // Only Files and About exist here; the public DriveService has more resources.
        Files = new FilesResource(this);
        About = new AboutResource(this);
    }

    public override string Name => "drive";

    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/drive/v3/");

    public override string BasePath => "drive/v3/";

    public override IList<string> Features => Array.Empty<string>();

    public FilesResource Files { get; }

    public AboutResource About { get; }

    /// <summary>OAuth 2.0 scopes.</summary>
    public static class Scope
    {
        /// <summary>Files that this app created or opened.</summary>
        public const string DriveFile = "https://www.googleapis.com/auth/drive.file";

        /// <summary>Reading all files the account can see.</summary>
        public const string DriveReadonly = "https://www.googleapis.com/auth/drive.readonly";
    }
}
