using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public enum ImageSearchKind
    {
        GIF,
        Sticker
    }

    /// <summary>
    /// Where a page of results lies among all of them. The lower-case names are those of the
    /// search replies.
    /// </summary>
    public class ImageSearchPagination
    {
        public long count;
        public long offset;
        public long total_count;
    }

    public class ImageSearchData
    {
        public string previewUrl;
        public string url;
    }

    public class ImageSearch
    {
        public ImageSearchPagination pagination;
        public ImageSearchData[] data;
    }

    /// <summary>
    /// An image search service, a page at a time: count results from offset.
    /// </summary>
    public abstract class ImageSearchClient : RESTClient
    {
        public abstract Task<ImageSearch> Search(ImageSearchKind kind, string query, long count, long offset, CancellationToken? cancelToken = null);

        public abstract Task<ImageSearch> Trending(ImageSearchKind kind, long count, long offset, CancellationToken? cancelToken = null);
    }
}
