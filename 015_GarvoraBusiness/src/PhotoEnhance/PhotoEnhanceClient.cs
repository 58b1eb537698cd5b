namespace Garvora.Business.PhotoEnhance;

using System.Threading;
using System.Threading.Tasks;

/// <summary>One HTTP exchange with the photo-enhance service, kept behind a seam so callers stay testable without a real network stack.</summary>
public interface IPhotoEnhanceTransport
{
    /// <summary>
    /// One call is one HTTP exchange, so tests can answer it without a network.
    /// </summary>
    Task<PhotoEnhanceHttpResponse> SendAsync(PhotoEnhanceHttpRequest request, CancellationToken ct = default);
}

/// <summary>Which stage of photo enhancement a problem came from.</summary>
public enum PhotoEnhanceProblemScope { Request, Job, Apply, Network }

/// <summary>What the dish tile shows about enhancement progress.</summary>
public enum PhotoEnhanceBadge { Running, Ready, Failed }
