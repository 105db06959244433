// Stand-in for Google.Apis.Drive.v3, which NuGet does not serve here: the requests GarraLor Backup sends.
using Google.Apis.Discovery;
using Google.Apis.Download;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3;

/// <summary>A Drive request; every one may narrow its answer with <see cref="Fields"/>.</summary>
public abstract class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected DriveBaseServiceRequest(IClientService service) : base(service)
    {
    }

    [RequestParameter("fields", RequestParameterType.Query)]
    public virtual string Fields { get; set; }

    [RequestParameter("supportsAllDrives", RequestParameterType.Query)]
    public virtual bool? SupportsAllDrives { get; set; }

    /// <summary>
    /// Registers only fields and supportsAllDrives, unlike the library's base request, which also
    /// registers the standard query parameters such as key, alt and quotaUser.
    /// </summary>
    protected override void InitParameters()
    {
        base.InitParameters();
        Add("fields", "query");
        Add("supportsAllDrives", "query");
    }

    protected void Add(string name, string type) =>
        RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = type == "path" });
}

public class AboutResource
{
    private readonly IClientService _service;

    public AboutResource(IClientService service) => _service = service;

    public virtual GetRequest Get() => new(_service);

    /// <summary>GET about: the signed-in user.</summary>
    public class GetRequest : DriveBaseServiceRequest<Data.About>
    {
        public GetRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "about";
    }
}

/// <summary>
/// Offers only list, create, get and update, while the library's resource also has other methods
/// such as delete and copy.
/// </summary>
public class FilesResource
{
    private readonly IClientService _service;

    public FilesResource(IClientService service) => _service = service;

    public virtual ListRequest List() => new(_service);

    public virtual CreateRequest Create(File body) => new(_service, body);

    public virtual CreateMediaUpload Create(File body, Stream stream, string contentType) =>
        new(_service, body, stream, contentType);

    public virtual GetRequest Get(string fileId) => new(_service, fileId);

    public virtual UpdateRequest Update(File body, string fileId) => new(_service, body, fileId);

    /// <summary>GET files: a page of the files that match <see cref="Q"/>.</summary>
    public class ListRequest : DriveBaseServiceRequest<Data.FileList>
    {
        public ListRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        [RequestParameter("q", RequestParameterType.Query)]
        public virtual string Q { get; set; }

        [RequestParameter("spaces", RequestParameterType.Query)]
        public virtual string Spaces { get; set; }

        [RequestParameter("corpora", RequestParameterType.Query)]
        public virtual string Corpora { get; set; }

        [RequestParameter("pageSize", RequestParameterType.Query)]
        public virtual int? PageSize { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string PageToken { get; set; }

        [RequestParameter("includeItemsFromAllDrives", RequestParameterType.Query)]
        public virtual bool? IncludeItemsFromAllDrives { get; set; }

        public override string MethodName => "list";
        public override string HttpMethod => "GET";
        public override string RestPath => "files";

        protected override void InitParameters()
        {
            base.InitParameters();
            // Registers only these six, while the library's list request accepts more, such as
            // orderBy and driveId.
            foreach (var name in new[] { "q", "spaces", "corpora", "pageSize", "pageToken", "includeItemsFromAllDrives" })
                Add(name, "query");
        }
    }

    /// <summary>POST files: metadata only, such as a folder.</summary>
    public class CreateRequest : DriveBaseServiceRequest<File>
    {
        private readonly File _body;

        public CreateRequest(IClientService service, File body) : base(service)
        {
            _body = body;
            InitParameters();
        }

        public override string MethodName => "create";
        public override string HttpMethod => "POST";
        public override string RestPath => "files";

        protected override object GetBody() => _body;
    }

    /// <summary>POST upload/drive/v3/files: the metadata and the content, in resumable chunks.</summary>
    public class CreateMediaUpload : ResumableUpload<File, File>
    {
        public CreateMediaUpload(IClientService service, File body, Stream stream, string contentType)
            : base(service, "/upload/" + service.BasePath + "files", "POST", stream, contentType)
        {
            Body = body;
        }

        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        [RequestParameter("supportsAllDrives", RequestParameterType.Query)]
        public virtual bool? SupportsAllDrives { get; set; }
    }

    /// <summary>GET files/{fileId}: the metadata, or the content through <see cref="DownloadAsync"/>.</summary>
    public class GetRequest : DriveBaseServiceRequest<File>
    {
        public GetRequest(IClientService service, string fileId) : base(service)
        {
            FileId = fileId;
            MediaDownloader = new MediaDownloader(service);
            InitParameters();
        }

        [RequestParameter("fileId", RequestParameterType.Path)]
        public virtual string FileId { get; }

        public MediaDownloader MediaDownloader { get; }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "files/{fileId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            Add("fileId", "path");
        }

        /// <summary>Writes the file's content into <paramref name="stream"/>.</summary>
        public virtual Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken cancellationToken) =>
            MediaDownloader.DownloadAsync(GenerateRequestUri(), stream, cancellationToken);
    }

    /// <summary>PATCH files/{fileId}: changes the metadata given in the body.</summary>
    public class UpdateRequest : DriveBaseServiceRequest<File>
    {
        private readonly File _body;

        public UpdateRequest(IClientService service, File body, string fileId) : base(service)
        {
            _body = body;
            FileId = fileId;
            InitParameters();
        }

        [RequestParameter("fileId", RequestParameterType.Path)]
        public virtual string FileId { get; }

        public override string MethodName => "update";
        public override string HttpMethod => "PATCH";
        public override string RestPath => "files/{fileId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            Add("fileId", "path");
        }

        protected override object GetBody() => _body;
    }
}
