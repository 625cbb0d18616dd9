/*
 * Keeps a cached, displayable set of banners in step with a remote banner configuration, driven by
 * repeated calls to TryUpdateBanners. Init must run first: it moves the state machine from
 * Destroyed to Waiting with an expired timer, so the next poll requests the configuration at the
 * size chosen by ResolutionChanged. A changed configuration is staged in tempBanners, its images
 * are downloaded, and they are then loaded from disk into sprites keyed by image path. Banners
 * without an image are dropped. The staged set is reordered to keep the old slots and published as
 * banners, and sprites of removed images are destroyed before the timer restarts.
 */
namespace Zallelia.Dbtool.Client
{

    using System;
    using System.Collections;
    using System.Collections.Generic;

    using UnityEngine;

    using DownloadStates = Banner.DownloadStates;

    /// <summary>
    /// An empty menu path keeps this component out of Unity's Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    public class BannerApiWrapper : BannerApi
    {

        /// <summary>
        /// Only the branch taken in ResolutionChanged depends on this value, with iOSAppStore
        /// getting its own height threshold and size.
        /// </summary>
        public enum Platforms
        {

            SteamWindows,
            SteamMac,
            SteamLinux,

            GOGWindows,
            GOGMac,
            GOGLinux,

            iOSAppStore,
            MacAppStore,
            W10Store,

            GooglePlayStore,
            AmazonAppStore,

            Unknown

        }

        /// <summary>
        /// TryUpdateBanners switches on these states; Destroyed has no case, so polling before Init
        /// always returns false.
        /// </summary>
        private enum States
        {

            UpdatingConfig,
            DownloadingTextures,
            UpdatingTextures,
            Waiting,

            Destroyed

        }

        /// <summary>
        /// These constants are indexes into BannerResolutions, not sizes; the iOS default shares
        /// index 0 with the desktop default.
        /// </summary>
        private const int BannerResolutionDefault = 0;
        private const int BannerResolutionHD = 1;

        private const int BannerResolutionIos = 0;
        private const int BannerResolutionIosAt2x = 2;

        //We need a transparent banner for a workaround.
        //If we don't have atleast one banner with transparency, you'll get an OpenGLES InvalidType error. 
        private const string TransparentBannerId = "dae48278-181c-4277-918f-2c0768fa1f27";

        public Platforms Platform { get; private set; }
        public Resolution BannerResolution { get; private set; }

        public float UpdateInterval { get; set; }
        public float RetryInterval { get; set; }

        public int BannerCount { get; private set; }

        /// <summary>
        /// Seconds left before the next config request; the Waiting case counts it down, and -1
        /// forces a request on the next poll.
        /// </summary>
        private float timeToUpdate;
        private States state = States.Destroyed;

        private int maxBannerCount;

        /// <summary>
        /// The published set; it starts empty, so the first configuration with any banners differs
        /// from it and gets downloaded.
        /// </summary>
        private Banner[] banners = new Banner[0];
        /// <summary>
        /// The staged set under construction; it may hold null slots after banners without images
        /// are removed.
        /// </summary>
        private Banner[] tempBanners;
        /// <summary>
        /// Sprites keyed by Banner.ImagePath; GetImage reads from it, and
        /// RemoveBannersWithoutTexture treats a missing key as a failed image.
        /// </summary>
        private Dictionary<string, Sprite> textures = new Dictionary<string, Sprite>();

        private List<string> changedPaths = new List<string>();
        private List<string> removedPaths = new List<string>();

        /// <summary>
        /// The number of non-null staged banners, copied to BannerCount only when the staged set is
        /// published.
        /// </summary>
        private int tempBannerCount;

        /// <summary>
        /// Non-null while LoadTextures runs; the UpdatingTextures case waits until it is cleared.
        /// </summary>
        private Coroutine loadTexturesCoroutine;

        /// <summary>
        /// Banner sizes at three densities, indexed by the BannerResolution constants above.
        /// </summary>
        private static readonly Resolution[] BannerResolutions = new Resolution[] {

            new Resolution() { width = 167, height = 78 },
            new Resolution() { width = 250, height = 120 },
            new Resolution() { width = 334, height = 156 }

        };

        /// <summary>
        /// maxBannerCount is passed to every later config request.
        /// </summary>
        public void Init(Platforms platform, int maxBannerCount)
        {

            Platform = platform;

            this.maxBannerCount = maxBannerCount;

            Username = "YOUR_USERNAME";
            Password = "YOUR_PASSWORD";

            // The cache directory ends up as the persistent path followed by Cache/Banners.
            BaseDirectory = PlatformPath.Combine(PlatformPath.GetPersistentPath(), "Cache", "Banners");

            Log(LogType.Log, "Banner Cache Path: {0}", BaseDirectory);

            // An expired timer lets the first TryUpdateBanners call go straight to UpdateConfig.
            state = States.Waiting;
            timeToUpdate = -1f;

            StartCoroutine(SubmitPendingStatistics());

        }

        /// <summary>
        /// This must be polled repeatedly (the Waiting case uses Time.deltaTime, so once per
        /// frame). It returns true only on the call that publishes a new set, and false with a null
        /// array on every other call.
        /// </summary>
        public bool TryUpdateBanners(out Banner[] requestedBanners)
        {

            switch (state)
            {

                case States.UpdatingConfig:

                    // When no failure and no config are reported yet, the state stays
                    // UpdatingConfig and the next poll checks again.
                    if (DidRequestFail())
                    {

                        Log(LogType.Log, "Banner Request Failed, Retrying at next update in {0} seconds.", RetryInterval);
                        WaitForNextUpdate(RetryInterval);

                    }

                    else if (HasBannerConfig())
                    {

                        var temp = FilterTransparentBanners(BannerArray);

                        if (!ConfigChanged(temp))
                        {

                            WaitForNextUpdate(UpdateInterval);

                        }

                        else
                        {

                            tempBanners = temp;

                            // The check is repeated after reordering because a list that only
                            // changed order then matches. For example, published [A,B] and
                            // received [B,A] differ at first, but after the swap back to [A,B]
                            // nothing is downloaded.
                            PreserveBannerPositions();

                            if (ConfigChanged(tempBanners))
                            {

                                DownloadTextures();

                            }

                            else
                            {

                                Log(LogType.Log, "No need to update. Checking for new configuration in {0} seconds.", UpdateInterval);
                                WaitForNextUpdate(UpdateInterval);

                            }

                        }

                    }

                    break;

                case States.DownloadingTextures:

                    // The set counts as done once no staged banner reports Downloading, whatever
                    // the outcome of each download.
                    var bannersDownloaded = true;

                    for (int i = 0; i < tempBanners.Length; i++)
                    {

                        if (tempBanners[i].DownloadState == DownloadStates.Downloading)
                        {

                            bannersDownloaded = false;
                            break;

                        }

                    }

                    if (bannersDownloaded)
                    {

                        UpdateTextures();

                    }

                    break;

                case States.UpdatingTextures:

                    // The block below runs only after LoadTextures has finished, or at once when
                    // UpdateTextures found no new images.
                    if (loadTexturesCoroutine == null)
                    {

                        // These three calls must run in this order: nulling first, then
                        // compaction, then counting, because PreserveBannerPositions stops at the
                        // first null and BannerCount must count the front slots.
                        RemoveBannersWithoutTexture();
                        MoveEmptyBannersToBack();
                        UpdateBannerCount();

                        //Keeps the positions of the banners
                        //and prevents them from jumping to a new position when an update
                        //happened. 
                        PreserveBannerPositions();

                        // These are images of old banners dropped or replaced in this update, so
                        // no published banner refers to them any more.
                        for (int i = 0; i < removedPaths.Count; i++)
                        {

                            var removedPath = removedPaths[i];

                            //Destroy removed textures to invalidate ImageViews otherwise you might use destroyed textures
                            //after the update has happened. 
                            Destroy(textures[removedPath].texture);
                            Destroy(textures[removedPath]);
                            textures.Remove(removedPath);

                        }

                        // The caller receives the same array instance that is now stored as
                        // banners.
                        requestedBanners = banners = tempBanners;
                        BannerCount = tempBannerCount;

                        //use updateinterval since timeouts are also handled in the state UpdatingConfig.
                        WaitForNextUpdate(UpdateInterval);

                        return true;

                    }

                    break;

                case States.Waiting:

                    // For example, with UpdateInterval 300 and a 60 fps loop, the request fires
                    // after about 18000 polls.
                    timeToUpdate -= Time.deltaTime;

                    if (timeToUpdate < 0f)
                    {

                        Log(LogType.Log, "Updating Config.");
                        UpdateConfig();

                    }

                    break;

            }

            requestedBanners = null;
            return false;

        }

        /// <summary>
        /// Returns null for a path whose image never loaded or was destroyed in an earlier update.
        /// </summary>
        public Sprite GetImage(string path)
        {

            Sprite texture;

            if (textures.TryGetValue(path, out texture))
            {

                return texture;

            }

            return null;

        }

        /// <summary>
        /// The result depends only on screen height and platform. For example, height 1080 on Steam
        /// gives 250x120, and height 1536 on iOS gives 334x156.
        /// </summary>
        public void ResolutionChanged(Resolution resolution)
        {

            Resolution newResolution;

            switch (Platform)
            {

                case Platforms.iOSAppStore:

                    if (resolution.height > 768)
                    {

                        newResolution = BannerResolutions[BannerResolutionIosAt2x];

                    }

                    else
                    {

                        newResolution = BannerResolutions[BannerResolutionIos];

                    }

                    break;

                case Platforms.SteamLinux:
                case Platforms.SteamMac:
                case Platforms.SteamWindows:
                case Platforms.GOGLinux:
                case Platforms.GOGMac:
                case Platforms.GOGWindows:
                case Platforms.MacAppStore:
                case Platforms.W10Store:
                case Platforms.AmazonAppStore:
                case Platforms.GooglePlayStore:
                case Platforms.Unknown:
                default:

                    if (resolution.height > 720)
                    {

                        newResolution = BannerResolutions[BannerResolutionHD];

                    }

                    else
                    {

                        newResolution = BannerResolutions[BannerResolutionDefault];

                    }

                    break;

            }

            // BannerResolution starts at 0x0, so the first call always counts as a change and
            // expires the timer.
            if (newResolution.width != BannerResolution.width || newResolution.height != BannerResolution.height)
            {

                BannerResolution = newResolution;

                //Force update to load new banner images matching resolution. 
                timeToUpdate = -1f;

            }

        }

        /// <summary>
        /// Opening the link is left to the OpenBannerUrl method this class inherits.
        /// </summary>
        public void BannerClicked(Banner banner)
        {

            OpenBannerUrl(banner);

        }

        private void UpdateConfig()
        {

            // This guard stops a second request from being sent while one is already pending.
            if (state != States.UpdatingConfig)
            {

                GetBannerConfig(BannerResolution.width, BannerResolution.height, maxBannerCount);
                state = States.UpdatingConfig;

            }

        }

        /// <summary>
        /// The filter takes two passes, first counting then copying. For example, [A,T,B], where T
        /// has the transparent id, gives count 2 and returns [A,B] in the same order.
        /// </summary>
        private Banner[] FilterTransparentBanners(Banner[] bannerArray)
        {

            bool containsTransparentBanners = false;

            //First we count the number of non-transparent banners.

            int count = 0;

            for (int i = 0; i < bannerArray.Length; i++)
            {

                var banner = bannerArray[i];

                if (banner.BannerId == TransparentBannerId)
                {

                    containsTransparentBanners = true;

                }

                else count++;

            }
            
            // In this case the array passed in is returned itself, not a copy.
            if (!containsTransparentBanners)
            {
                
                //We don't want to allocate a new array when we don't have to.
                
                return bannerArray;
                
            }
            
            //Filter banners to avoid creating a default transparent texture in Unity.

            var result = new Banner[count];

            for (int i = 0, j = 0; i < bannerArray.Length && j < count; i++)
            {

                var banner = bannerArray[i];

                if (banner.BannerId == TransparentBannerId) continue;

                result[j] = banner;
                j++;

            }

            return result;

        }

        /// <summary>
        /// Positional comparison: the same ids in another order count as a change, and a Version
        /// that is higher or lower both differ, as does another BannerUrl (e.g. at another size).
        /// Only the first BannerCount entries are compared, so a banner dropped for want of its
        /// image counts as a change and is tried again.
        /// </summary>
        private bool ConfigChanged(Banner[] newBanners)
        {

            if (BannerCount != newBanners.Length) return true;

            // Nulls have already been moved to the back of the published set, so its first
            // BannerCount slots are all non-null.
            for (int i = 0; i < BannerCount; i++)
            {

                var oldBanner = banners[i];
                var newBanner = newBanners[i];

                if (oldBanner.BannerId != newBanner.BannerId || oldBanner.Version != newBanner.Version || oldBanner.BannerUrl != newBanner.BannerUrl) return true;

            }

            return false;

        }

        private void DownloadTextures()
        {

            // RefreshAllBanners runs as a coroutine, and the DownloadingTextures case polls the
            // DownloadState of each staged banner until none is Downloading.
            state = States.DownloadingTextures;

            StartCoroutine(RefreshAllBanners(tempBanners));

        }

        /// <summary>
        /// changedPaths gets the images of new banners that are new by id or have a higher Version
        /// or another image. removedPaths gets the images of old banners that are no longer listed
        /// or whose listed Version is lower or image is another.
        /// </summary>
        private void UpdateTextures()
        {

            state = States.UpdatingTextures;

            GetChangedPaths(banners, tempBanners, ref changedPaths);
            GetChangedPaths(tempBanners, banners, ref removedPaths);

            // Without new images no load starts, so the UpdatingTextures case can publish on the
            // next poll.
            if (changedPaths.Count < 1)
            {

                return;

            }

            // A stopped load never clears the field, so the new handle replaces the old one here.
            if (loadTexturesCoroutine != null)
            {

                StopCoroutine(loadTexturesCoroutine);

            }

            loadTexturesCoroutine = StartCoroutine(LoadTextures(changedPaths));

        }

        /// <summary>
        /// This searches the published set, not the staged one, and returns -1 when the id is
        /// absent.
        /// </summary>
        private int FindBannerIndex(string bannerId)
        {

            for (int i = 0; i < banners.Length; i++)
            {

                if (banners[i] != null && bannerId == banners[i].BannerId) return i;

            }

            return -1;

        }

        /// <summary>
        /// Adds the ImagePath of every banner in to that has no id match in from, or whose match
        /// has a lower Version or another BannerUrl. Null entries are skipped.
        /// </summary>
        private void GetChangedPaths(Banner[] from, Banner[] to, ref List<string> result)
        {

            // Clearing the list first leaves only this update's paths in it.
            result.Clear();

            for (int i = 0; i < to.Length; i++)
            {

                var toBanner = to[i];
                Banner matchingBanner = null;

                if (toBanner == null) continue;

                for (int j = 0; j < from.Length; j++)
                {

                    var fromBanner = from[j];

                    if (fromBanner != null && fromBanner.BannerId == toBanner.BannerId)
                    {

                        matchingBanner = fromBanner;
                        break;

                    }

                }

                if (matchingBanner == null || matchingBanner.Version < toBanner.Version || matchingBanner.BannerUrl != toBanner.BannerUrl)
                {

                    result.Add(toBanner.ImagePath);

                }

            }

        }

        /// <summary>
        /// Once MoveEmptyBannersToBack has run, this count is also the index of the first null
        /// slot.
        /// </summary>
        private void UpdateBannerCount()
        {

            var count = 0;

            for (int i = 0; i < tempBanners.Length; i++)
            {

                if (tempBanners[i] == null) continue;

                count++;

            }

            tempBannerCount = count;

        }

        /// <summary>
        /// A banner's image is missing when LoadTextures got an error for it or it was never
        /// loaded, and such banners are left as null slots.
        /// </summary>
        private void RemoveBannersWithoutTexture()
        {

            for (int i = 0; i < tempBanners.Length; i++)
            {

                var banner = tempBanners[i];

                if (banner != null && !textures.ContainsKey(banner.ImagePath))
                {

                    Log(LogType.Log, "Removed Banner because Image could not be found. Path: {0}", banner.ImagePath);
                    tempBanners[i] = null;

                }

            }

        }

        /// <summary>
        /// Each null slot takes the next non-null banner behind it, so the survivors keep their
        /// order. For example, [A,null,B,null,C] becomes [A,B,C,null,null].
        /// </summary>
        private void MoveEmptyBannersToBack()
        {

            for (int i = 0; i < tempBanners.Length; i++)
            {

                if (tempBanners[i] == null)
                {

                    for (int j = i + 1; j < tempBanners.Length; j++)
                    {

                        var nextBanner = tempBanners[j];

                        if (nextBanner != null)
                        {

                            tempBanners[i] = nextBanner;
                            tempBanners[j] = null;
                            break;

                        }

                    }

                }

            }

        }

        /// <summary>
        /// Swaps each banner into the slot it held in the published array, so unchanged banners
        /// don't jump. Published [A,B,C] and new [C,A,D] give [A,D,C], with D taking the slot B
        /// left. It stops at the first null, so nulls must already be at the back, and a banner whose
        /// old slot is past the end or empty stays where it is.
        /// </summary>
        private void PreserveBannerPositions()
        {

            for (int i = 0; i < tempBanners.Length; i++)
            {

                var banner = tempBanners[i];

                if (banner == null) break;

                var bannerIndex = FindBannerIndex(banner.BannerId);

                if (bannerIndex < 0 || bannerIndex >= tempBanners.Length || tempBanners[bannerIndex] == null) continue;

                tempBanners[i] = tempBanners[bannerIndex];
                tempBanners[bannerIndex] = banner;

            }

        }

        /// <summary>
        /// The Waiting case counts this value down before it requests the config again.
        /// </summary>
        private void WaitForNextUpdate(float interval)
        {

            timeToUpdate = interval;
            state = States.Waiting;

        }

        private IEnumerator LoadTextures(List<string> paths)
        {

            for (int i = 0; i < paths.Count; i++)
            {

                var path = paths[i];

                // Images that are already loaded are kept, so an unchanged path is not read twice.
                if (textures.ContainsKey(path))
                {

                    Log(LogType.Log, "Texture with Path: '{0}' was already loaded.", path);
                    continue;

                }

                var www = new WWW("file://" + path);

                yield return www;

                // A failed load adds no entry, so RemoveBannersWithoutTexture later drops the
                // banner that uses this path.
                if (string.IsNullOrEmpty(www.error))
                {

                    Log(LogType.Log, "Loading image with path: {0}", path);

                    var image = www.texture;
                    // The sprite covers the whole texture with a full-rect mesh at 100 pixels per
                    // unit.
                    var sprite = Sprite.Create(image, new Rect(0f, 0f, image.width, image.height), new Vector2(image.width / 2f, image.height / 2f), 100f, 0, SpriteMeshType.FullRect);

                    textures.Add(path, sprite);

                }

            }

            // Clearing the handle tells the UpdatingTextures case that loading is done; it is
            // reached only when the loop ends normally.
            loadTexturesCoroutine = null;

        }

    }

}
