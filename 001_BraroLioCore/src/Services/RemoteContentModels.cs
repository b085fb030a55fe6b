using System.Text.Json.Serialization;

namespace BraroLio.Core.Services;

/// <summary>One page of remote items, as the client hands it on.</summary>
public sealed record RemotePage<T>(IReadOnlyList<T> Items, int Page, int TotalPages, int Total);

/// <summary>The paged JSON envelope the content server sends.</summary>
public sealed class RemotePageResponse<T>
{
    [JsonPropertyName("items")]
    public List<T>? Items { get; set; }

    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("total_pages")]
    public int? TotalPages { get; set; }

    [JsonPropertyName("total")]
    public int? Total { get; set; }
}

public sealed class RemoteNewsItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    /// <summary>Short badge text such as "公告" or "活动".</summary>
    [JsonPropertyName("badge")]
    public string Badge { get; set; } = "";

    /// <summary>"urgent" marks a notice that is shown above everything else.</summary>
    [JsonPropertyName("level")]
    public string Level { get; set; } = "";

    [JsonIgnore]
    public bool IsUrgent => string.Equals(Level?.Trim(), "urgent", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("show_popup")]
    public bool ShowPopup { get; set; }

    [JsonPropertyName("link_url")]
    public string LinkUrl { get; set; } = "";

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";
}

public sealed class RemoteCloudAssetItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";
}

public sealed class RemoteTutorialItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";
}

public sealed class RemoteFaqItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";
}

public sealed class RemoteFeedbackRequest
{
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [JsonPropertyName("feedback_type")]
    public string FeedbackType { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";
}

/// <summary>A feedback post the server refused; the message is meant for the user.</summary>
public sealed class RemoteFeedbackException : Exception
{
    public RemoteFeedbackException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public sealed class RemoteEventRequest
{
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    [JsonPropertyName("content_type")]
    public string ContentType { get; set; } = "";

    [JsonPropertyName("content_id")]
    public int ContentId { get; set; }

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";
}

public sealed class RemoteDownloadAccessRequest
{
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [JsonPropertyName("content_type")]
    public string ContentType { get; set; } = "";

    [JsonPropertyName("content_id")]
    public int ContentId { get; set; }
}

/// <summary>The server's answer to a download request: the link, or why there is none.</summary>
public sealed class RemoteDownloadAccess
{
    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("used")]
    public int Used { get; set; }
}

/// <summary>The daily download quota of this install is used up.</summary>
public sealed class RemoteDownloadQuotaException : Exception
{
    public RemoteDownloadQuotaException(string message, int limit, int used)
        : base(message)
    {
        Limit = limit;
        Used = used;
    }

    public int Limit { get; }

    public int Used { get; }
}
