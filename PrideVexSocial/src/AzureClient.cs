/*
 * Adapts an image-search HTTP API to the shared ImageSearchClient contract and serves only GIF
 * requests. The constructor sets the base address and the subscription-key header once on the
 * inherited httpClient. Search and Trending both call the "search" endpoint with
 * imageType=AnimatedGif. Each passes the deserialized AzureSearch to AzureSearchToImageSearch,
 * which builds the pagination and the preview and full URLs of every image. Trending has no
 * endpoint of its own and searches for the literal term "gif".
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public class AzureImage
    {
        public string name;
        public string contentUrl;
        public string thumbnailUrl;
    }
    public class AzureSearch
    {
        public long totalEstimatedMatches;
        public long nextOffset;
        public long currentOffset;
        /// <summary>
        /// May be absent from a reply; the converter then reports zero results and an empty data
        /// array.
        /// </summary>
        public AzureImage[] value;
    }
    public class AzureClient : ImageSearchClient
    {
        private const string api_key = "YOUR_AZURE_SUBSCRIPTION_KEY"; // Azure Search Apiv7
        public AzureClient() : base()
        {
            // VC_SERVER_URL points it, like the program's other servers, at another host.
            httpClient.BaseAddress = new Uri((Environment.GetEnvironmentVariable("VC_SERVER_URL") ?? "https://api.cognitive.microsoft.com").TrimEnd('/') + "/bing/v7.0/images/");
            httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", api_key);
        }

        /// <summary>
        /// A null input gives null. Otherwise count is the number of items actually returned, not
        /// the number requested. data is an empty array rather than null when value is missing, so
        /// callers can always iterate it.
        /// </summary>
        private ImageSearch AzureSearchToImageSearch(AzureSearch asearch)
        {
            ImageSearch search = null;
            if (asearch != null)
            {
                search = new ImageSearch();
                search.pagination = new ImageSearchPagination();
                search.pagination.count = asearch.value != null ? asearch.value.Count() : 0;
                search.pagination.offset = asearch.currentOffset;
                search.pagination.total_count = asearch.totalEstimatedMatches;
                search.data = new ImageSearchData[0];
                if (asearch.value != null)
                {
                    search.data = new ImageSearchData[asearch.value.Count()];
                    for (int i = 0; i < asearch.value.Count(); ++i)
                    {
                        search.data[i] = new ImageSearchData();
                        // Use of thumbail because the content url BREAKS GIPHY
                        search.data[i].previewUrl = asearch.value[i].thumbnailUrl;
                        search.data[i].url = asearch.value[i].contentUrl;
                    }
                }
            }
            return search;
        }
        /// <summary>
        /// Other kinds return null instead of throwing. EscapeDataString keeps spaces and
        /// ampersands in the query from splitting the parameters, so "cat &amp; dog" is sent as
        /// "cat%20%26%20dog".
        /// </summary>
        public override async Task<ImageSearch> Search(ImageSearchKind kind, string query, long count, long offset, System.Threading.CancellationToken? cancelToken = null)
        {
            if (kind != ImageSearchKind.GIF)
            {
                return null;
            }
            AzureSearch search = await GetAsync<AzureSearch>("search", string.Format("q={0}&count={1}&offset={2}&imageType=AnimatedGif", Uri.EscapeDataString(query), count, offset));
            return AzureSearchToImageSearch(search);
        }
        public override async Task<ImageSearch> Trending(ImageSearchKind kind, long count, long offset, System.Threading.CancellationToken? cancelToken = null)
        {
            if (kind != ImageSearchKind.GIF)
            {
                return null;
            }

            // count and offset pass through unchanged, so paging works the same way as in Search.
            AzureSearch search = await GetAsync<AzureSearch>("search", string.Format("q=gif&count={0}&offset={1}&imageType=AnimatedGif", count, offset));
            return AzureSearchToImageSearch(search);
        }
    }
}
