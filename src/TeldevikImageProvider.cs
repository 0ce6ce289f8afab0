/*
 * Exposes the remote media library to the CMS image picker as an image provider. The constructor
 * builds one HttpClient with the base address and a default API key header, and every request made
 * through the extension methods reuses it. Options turns the cached flat folder list into a tree
 * of selectable folders beside an "Everything" entry. SearchAsync posts a folder-scoped query and
 * maps the results. GetAsync fetches full metadata for one file, caches it, and uses a shared
 * request queue so concurrent callers for the same ID wait instead of repeating the call;
 * GetUrlAsync and DownloadAsync both go through it to get the download URL.
 */
using AdaptiveImages.Core;
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using EPiServer;
using EPiServer.Framework.Cache;
using EPiServer.Logging;
using EPiServer.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AdaptiveImages.Teldevik
{
    /// <summary>
    /// Image provider implementation for Brand Media Centre
    /// </summary>
    public class TeldevikImageProvider : IImageProvider
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TeldevikImageProvider));
        /// <summary>
        /// Set only in the constructor and shared by all requests; its BaseAddress lets the other
        /// methods pass relative paths.
        /// </summary>
        internal HttpClient HttpClient { get; private set; }
        internal TeldevikSettings Settings { get; private set; }

        public string Name { get; set; } = "teldevik";
        public string DisplayName { get; set; } = "BMC";

        /// <summary>
        /// Flags combined with bitwise OR, telling the picker which metadata fields this provider
        /// fills.
        /// </summary>
        public ImageProviderMetaDataProperty MetadataProperties { get; set; } = ImageProviderMetaDataProperty.Copyright | ImageProviderMetaDataProperty.Description | ImageProviderMetaDataProperty.Keywords | ImageProviderMetaDataProperty.Title;
        public int SearchResultPageSize { get; set; } = 20;

        public TeldevikImageProvider(TeldevikSettings settings)
        {
            if (string.IsNullOrEmpty(settings.ApiHost))
                throw new ArgumentNullException(nameof(settings), "API hostname not specified");
            if (string.IsNullOrEmpty(settings.ApiKey))
                throw new ArgumentNullException(nameof(settings), "API key not specified");

            var baseUrlString = settings.ApiHost;
            if (baseUrlString?.StartsWith("http") == false)
                baseUrlString = "https://" + baseUrlString;
            if (Uri.TryCreate(baseUrlString, UriKind.Absolute, out var baseUrl))
            {
                HttpClient = new HttpClient { BaseAddress = baseUrl };
                // Sent on every request unless a per-request Authorization header replaces it,
                // which the extension methods do when user-specific authentication is on.
                HttpClient.DefaultRequestHeaders.Add("Authorization", "APIKEY " + settings.ApiKey);
            }
            else
                throw new ArgumentException("Invalid API hostname", "apiHost");

            Settings = settings;
        }

        private async Task<FoldersDto?> GetFoldersAsync()
        {
            string cacheKey = $"imageprovider_{Name}_folders";
            // With user-specific tokens each editor may see different folders, so the editor's
            // e-mail is appended to the key, giving "imageprovider_teldevik_folders_" followed by
            // the address; otherwise all users share one entry.
            if (Settings.UserSpecificAuthentication && SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
            {
                var userEmail = SecurityUtil.GetEmail(PrincipalInfo.CurrentPrincipal);
                if (string.IsNullOrWhiteSpace(userEmail)) 
                {
                    _logger.Error("Unable to determine e-mail address of current user.");
                    // Returns an empty list rather than throwing, so Options still shows the
                    // Everything entry.
                    return new FoldersDto() { Folders = [] };
                }
                cacheKey += $"_{userEmail}";
            }

            // Retrieve from cache
            var foldersDto = CacheManager.Get(cacheKey) as FoldersDto;
            if (foldersDto != null) return foldersDto;

            var response = await this.GetStringAsyncWithToken($"api/treasury/v1/folders");
            var result = JsonSerializer.Deserialize<FoldersDto?>(response);
            if (result == null)
                throw new Exception("Failed to retrieve folders");
            else
            {
                // Sliding expiry: each read within 30 seconds keeps the entry alive, so folder
                // changes in the library appear only after 30 seconds without a read.
                CacheManager.Insert(cacheKey, result, new CacheEvictionPolicy(TimeSpan.FromSeconds(30), CacheTimeoutType.Sliding));
            }

            return result;
        }

        /// <summary>
        /// Recursively builds options for the folders whose Parent equals the given parent, where
        /// -1 means top level. Every nested list starts with a "📁" option carrying the parent's own
        /// ID, so the parent folder itself can be searched apart from its subfolders. Example:
        /// folders 1 (parent -1), 2 (parent 1) and 3 (parent 2) give [1: ["📁" 1, 2: ["📁" 2, 3]]].
        /// </summary>
        private IList<IImageProviderOption> FoldersToOptions(IList<FolderDto> folders, int parent = -1)
        {
            if (folders == null)
                return [];

            var children = folders.Where(x => x.Parent == parent);
            if (children == null || !children.Any())
                return [];

            var result = new List<IImageProviderOption>();
            if (parent > 0)
            {
                result.Add(new TeldevikImageProviderOption()
                {
                    Id = parent.ToString(),
                    DisplayName = "📁",
                    Capabilities = ImageProviderOptionCapability.Select | ImageProviderOptionCapability.Search,
                    SearchResultPageSize = SearchResultPageSize
                });
            }

            foreach (var child in children)
            {
                var providerChild = new TeldevikImageProviderOption()
                {
                    Id = child.Id.ToString(),
                    DisplayName = child.Name,
                    Children = FoldersToOptions(folders, child.Id),
                    Capabilities = ImageProviderOptionCapability.Select | ImageProviderOptionCapability.Search,
                    SearchResultPageSize = SearchResultPageSize
                };

                result.Add(providerChild);
            }

            return result;
        }

        public IList<IImageProviderOption> Options
        {
            get
            {
                try
                {
                    // NOTE no folders will be returned when user-specific authentication is enabled, but the current user had not signed in yet.
                    FoldersDto? folders = null;
                    // Without user-specific authentication the folders are always fetched; with
                    // it, only inside a CMS user context, so any other caller gets just the
                    // Everything option.
                    if (!Settings.UserSpecificAuthentication || SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
                    {
                        // The property getter is synchronous, so the async fetch runs on the
                        // thread pool and the caller blocks on its result.
                        folders = Task.Run(() => GetFoldersAsync()).GetAwaiter().GetResult();
                    }
                    
                    // SearchAsync parses this "-1" as the folder ID and sends it with subfolders
                    // included.
                    TeldevikImageProviderOption optionEverything = new TeldevikImageProviderOption()
                    {
                        Id = "-1",
                        Capabilities = ImageProviderOptionCapability.Select | ImageProviderOptionCapability.Search,
                        DisplayName = "Everything",
                        IncludeSubFolders = true,
                        SearchResultPageSize = SearchResultPageSize
                    };
                    var result = new List<IImageProviderOption>
                    {
                        optionEverything
                    };

                    if (folders != null)
                    {
                        var categories = FoldersToOptions(folders.Folders!);

                        // If we've got any (sub)folders, nest these into the 'Everything' option
                        if (categories.FirstOrDefault()?.Children?.Any() == true)
                        {
                            // Only the children of the first top-level folder are added beside
                            // Everything; with the FoldersToOptions example that is ["📁" 1, 2],
                            // and a top-level folder without subfolders adds nothing.
                            result.AddRange(categories[0].Children!);
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Any failure, including a failed fetch, leaves the picker with an empty
                    // option list instead of throwing from the property.
                    _logger.Error($"Failed to retrieve image provider options for Teldevik", ex);
                    return new List<IImageProviderOption>(0);
                }
            }
        }

        public virtual async Task<string?> GetUrlAsync(string id)
        {
            // Search results carry no download URL, so the full metadata comes from GetAsync,
            // either from cache or from a fresh lookup.
            var metadata = await GetAsync(id) as TeldevikImageProviderAsset;
            if (string.IsNullOrWhiteSpace(metadata?.DownloadUrl))
                throw new AdaptiveImagesException("Unable to get image URL");

            return metadata.DownloadUrl;
        }

        public async Task<IImageProviderAssetData> DownloadAsync(string id)
        {
            var metadata = await GetAsync(id) as TeldevikImageProviderAsset;
            if (string.IsNullOrWhiteSpace(metadata?.DownloadUrl))
                throw new Exception("Unknown download URL");

            var data = await this.GetByteArrayAsyncWithToken(metadata.DownloadUrl);
            // The file extension picks the MIME subtype: "photo.PNG" gives "image/png", and a null
            // filename, or one without an extension, gives "image/jpg".
            var mime = "image/" + (Path.GetExtension(metadata.Filename) is { Length: > 1 } extension ? extension[1..].ToLower() : "jpg");

            return new ImageProviderAssetData
            {
                Bytes = data,
                MimeType = mime
            };
        }

        #region Metadata Request Queues

        private static readonly ImageProviderAssetRequestQueue _metadataRequestQueue = new ImageProviderAssetRequestQueue(30);

        #endregion

        private async Task<TeldevikImageProviderAsset> GetAssetFromBmc(string id)
        {
            string response;
            try
            {
                // The leading slash resolves against the host root, unlike the other relative
                // paths, which resolve under any path in the base address.
                response = await this.GetStringAsyncWithToken($"/api/treasury/v1/files?fileIds={id}&fields=metadata,format,copyright,keywords");
            }
            catch (Exception ex)
            {
                // Transport and HTTP status failures are rethrown with the original kept as the
                // inner exception.
                throw new Exception($"Failed to retrieve image with ID {id} from BMC", ex);
            }

            FilesDto? metadataDto;
            try
            {
                metadataDto = JsonSerializer.Deserialize<FilesDto>(response);
            }
            catch (Exception ex)
            {
                throw new Exception("Error deserializing response from BMC", ex);
            }

            if (metadataDto == null)
                throw new Exception("Failed to get metadata from BMC");

            var metadata = metadataDto.Files?.FirstOrDefault();
            // An empty files list means the ID matched nothing, reported as an invalid argument.
            if (metadata == null)
                throw new ArgumentException("Invalid file ID", nameof(id));

            var asset = new TeldevikImageProviderAsset
            {
                Id = id,
                Provider = Name,
                Name = string.IsNullOrWhiteSpace(metadata.Name) ? metadata.Filename! : metadata.Name,
                Filename = metadata.Filename,
                Copyright = metadata.Copyright,
                Keywords = metadata.Keywords,
                Description = metadata.Description,
                Filesize = metadata.Filesize,
                Width = metadata.Width,
                Height = metadata.Height,
                Thumbnail = metadata.Preview,
                DownloadUrl = metadata.Url
            };

            return asset;
        }

        /// <summary>
        /// Checks the cache first. On a miss, the caller that adds the ID to the request queue
        /// fetches and caches the asset, then removes the ID whether the fetch succeeds or fails,
        /// so waiting callers are released. A caller that finds the ID already queued waits for
        /// completion and then reads the cache.
        /// </summary>
        public async Task<IImageProviderAsset> GetAsync(string id)
        {
            // Get from cache
            TeldevikImageProviderAsset? asset = ImageProviderAssetCache.GetAssetFromCache(id, Name) as TeldevikImageProviderAsset;
            if (asset != null)
                return asset;

            if (_metadataRequestQueue.AddToQueue(id, Name))
            {
                // Get the metadata from BMC, add to cache
                try
                {
                    asset = await GetAssetFromBmc(id);
                    ImageProviderAssetCache.AddAssetToCache(asset);
                    // Removal comes after caching, so waiters find the asset when they read the
                    // cache again.
                    _metadataRequestQueue.RemoveFromQueue(id, Name);
                }
                catch
                {
                    _metadataRequestQueue.RemoveFromQueue(id, Name);
                    throw;
                }
            }
            else
            {
                // Metadata is already being (or recently be) requested, wait until previous request finished and get from cache
                var timeoutOccured = await _metadataRequestQueue.WaitUntilComplete(id, Name);
                asset = ImageProviderAssetCache.GetAssetFromCache(id, Name) as TeldevikImageProviderAsset;
                // A timeout is only logged; the cache read above decides what happens next.
                if (timeoutOccured)
                    _logger.Error("A time-out occured when awaiting metadata request queue");

                // Safety net, continue with request if we still didn't get it from cache for some reason
                if (asset == null)
                {
                    // Reached when the awaited entry is still absent, for example when the first
                    // caller's fetch failed, so this caller fetches the metadata itself.
                    _logger.Error("Failed to retrieve BMC asset metadata that was expected to be in object cache, retrying...");
                    asset = await GetAssetFromBmc(id);
                    if (asset == null)
                        throw new Exception($"Second attempt to retrieve asset with ID {id} from BMC failed");
                    else
                    {
                        ImageProviderAssetCache.AddAssetToCache(asset);
                        _metadataRequestQueue.RemoveFromQueue(id, Name);
                    }
                }
            }

            return asset;
        }

        public async Task<IList<IImageProviderAsset>> SearchAsync(string criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null)
        {
            // Callers outside a CMS user context get an empty result rather than an error.
            if (!SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
                return new List<IImageProviderAsset>(0);

            // The last option passed in decides which folder is searched.
            var selectedOption = options?.LastOrDefault() as TeldevikImageProviderOption;
            if (selectedOption == null)
                throw new Exception($"No provider option specified");

            // A leading sign is allowed so that the Everything option's "-1" parses.
            if (!int.TryParse(selectedOption.Id, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var folderId))
                throw new Exception($"Invalid folder ID: {selectedOption.Id}");

            // Serialized with the anonymous type's property names as JSON keys, e.g.
            // {"folderId":12,"includeSubfolders":false,"search":"logo","pageSize":20,"pageNumber":1,...};
            // page numbers start at 1.
            var searchQuery = new
            {
                folderId,
                includeSubfolders = selectedOption.IncludeSubFolders,
                search = criteria ?? "",
                pageSize = selectedOption.SearchResultPageSize,
                pageNumber = searchResultPage ?? 1,
                fields = new string[] { "metadata", "format", "copyright", "keywords" }
            };
            var content = new StringContent(JsonSerializer.Serialize(searchQuery), Encoding.UTF8, "application/json");

            var response = await this.PostAsyncWithToken($"api/treasury/v1/files", content);
            // PostAsyncWithToken reports transport failures as a 500 response, so this throws for
            // those as well as for error statuses from the API.
            response.EnsureSuccessStatusCode();

            var result = JsonSerializer.Deserialize<FilesDto>(await response.Content.ReadAsStringAsync());
            if (result == null)
                throw new Exception("Failed to retrieve search result");

            // Results are plain assets without a download URL; GetAsync supplies it when an item
            // is used.
            return result.Files
                .Select(x => new ImageProviderAsset()
                {
                    Id = x.Id.ToString(),
                    Provider = Name,
                    Name = string.IsNullOrWhiteSpace(x.Name) ? x.Filename : x.Name,
                    Description = x.Description,
                    Filename = x.Filename,
                    Filesize = x.Filesize,
                    Width = x.Width,
                    Height = x.Height,
                    Copyright = x.Copyright,
                    Thumbnail = x.Preview
                })
                .Cast<IImageProviderAsset>()
                .ToList();
        }

        public async Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null)
        {
            throw new NotSupportedException();
        }

        public async Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null)
        {
            throw new NotSupportedException();
        }

        public IAlternateTextGenerator AlternateTextGenerator { get; set; }
    }
}
