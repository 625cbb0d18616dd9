/*
 * Connects the banner slots to a shared BannerApiWrapper and places them in their parent panel.
 * Start passes the fade time and the wrapper to each slot, looks up the game id for the current
 * platform, initializes the wrapper with the slot count and lays out the panel, or removes itself
 * when no platform or configuration is found. Each Update reacts to screen size changes, asks the
 * wrapper for new banners, gives slots whose image path changed a new image and records a view,
 * then lays the panel out again.
 */
using System;
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
  public class BannerSystem : MonoBehaviour
  {
    public enum Alignment
    {
      Left,
      Right
    }

    [Serializable]
    public class PlatformConfig
    {
      public BannerApiWrapper.Platforms platform;
      public string gameId;
    }

    public const string Version = "1.2";

    public float updateInterval;
    
    public float retryInterval;

    public Alignment alignment;

    public float fadeTime;

    public PlatformConfig[] platformConfigs;

    public bool logging = true;

    public BannerSlot[] bannerSlots;

    private BannerApiWrapper wrapper;

    private Resolution screenResolution;

    public void Start()
    {
      Debug.Log(string.Format("Starting CAPT version: {0}",Version));

      // The wrapper is created before the slots are configured so that every slot shares this one
      // instance.
      wrapper = gameObject.AddComponent<BannerApiWrapper>();

      BannerApi.Logging = logging;

      if (logging)
      {
        Debug.Log(string.Format("Configuration: Retry: {0}, FadeTime: {1}, Update: {2}", 
                                retryInterval, fadeTime, updateInterval));
      }

      // Configuring Sign Slots
      foreach (var slot in bannerSlots)
      {
        slot.FadeTime = fadeTime;
        slot.Wrapper = wrapper;
      }

      // Load Configuration based on Platform
      var currentPlatform = GetCurrentPlatform();
      if (currentPlatform == BannerApiWrapper.Platforms.Unknown)
      {
        Debug.Log("Configuration is Unknown! Destroying Object");
        // Only this component is destroyed; the wrapper component added above stays on the object.
        Destroy(this);
        return;
      }

      // Find current Platform in Configuration
      var config = GetPlatformConfig(currentPlatform);
      if (config == null)
      {
        Debug.Log("Configuration is null! Destroying Object");
        Destroy(this);
        return;
      }

      // Configure BannerApi Wrapper  
      wrapper.GameID = config.gameId;
      wrapper.UpdateInterval = updateInterval;
      wrapper.RetryInterval = retryInterval;
      wrapper.Init(currentPlatform, bannerSlots.Length);

      screenResolution = GetCurrentResolution();
      wrapper.ResolutionChanged(screenResolution);
      UpdateBannerLayout();
    }

    public void Update()
    {
      // Update does nothing when the wrapper reports an unknown platform.
      if (wrapper.Platform == BannerApiWrapper.Platforms.Unknown)
      {
        if (logging)
        {
          Debug.Log("Unknown configuration. Cannot update Banners.");
        }
        return;
      }

      // A size change is passed to the wrapper before the layout is rebuilt, so the layout uses
      // the wrapper's banner resolution for the new size.
      if (Screen.width != screenResolution.width || Screen.height != screenResolution.height)
      {
        screenResolution = GetCurrentResolution();
        wrapper.ResolutionChanged(screenResolution);
        UpdateBannerLayout();
      }

      Banner[] newBanners;

      if (!wrapper.TryUpdateBanners(out newBanners))
      {
        return;
      }

      if (logging)
      {
        Debug.Log(string.Format("Configuring new Banners. Count: {0}; New Banners: {1}", wrapper.BannerCount, newBanners.Length));
      }

      // The loop stops at the smaller of the wrapper's banner count and the number of slots.
      for (int i=0; i < wrapper.BannerCount && i < bannerSlots.Length; i++)
      {
        var banner = newBanners[i];
        var slot = bannerSlots[i];

        // A slot whose image path is unchanged keeps its image, so it neither fades again nor
        // records another view.
        if (slot.banner == null || slot.banner.ImagePath != banner.ImagePath)
        {
          slot.banner = banner;
          if (logging)
          {
            Debug.Log(string.Format("Setting Image for Banner Slot Index: {0}; Path: {1}", i, banner.ImagePath));
          }

          slot.SetImage(wrapper.GetImage(banner.ImagePath));
          wrapper.SetStatisticView(banner);
          continue;
        }

        if (logging)
        {
          Debug.Log(string.Format("Banner with Index: {0} was already filled with Image: {1}", i, banner.ImagePath));
        }
      }

      UpdateBannerLayout();
    }

    /// <summary>
    /// With fadeOut each slot fades to zero and deactivates itself once the fade ends; without it
    /// each slot is hidden at once. Disabling this component stops its Update.
    /// </summary>
    public void Disable(bool fadeOut)
    {
      for (int i=0;i<bannerSlots.Length;i++)
      {
        if (fadeOut)
        {
          bannerSlots[i].Hide();
          continue;
        }

        bannerSlots[i].Disable();
      }

      enabled = false;
    }

    private void UpdateBannerLayout()
    {
      float imageWidth = wrapper.BannerResolution.width;
      float imageHeight = wrapper.BannerResolution.height;
      float width = imageWidth * wrapper.BannerCount;
      // Banners sit 10 units apart: three banners 100 wide give 300 + 2 × 10 = 320.
      width += (wrapper.BannerCount > 0 ? wrapper.BannerCount - 1 : 0) * 10f;
      if (bannerSlots.Length == 0)
      {
        return;
      }
      // The panel is taken to be the parent of the first slot.
      var panelRect = bannerSlots[0].transform.parent.GetComponent<RectTransform>();
      if (panelRect == null)
      {
        return;
      }

      // Adjust Size of Panel for Banners
      panelRect.sizeDelta = new Vector2(width, imageHeight);

      var halfWidth = imageWidth / 2f;
      var halfHeight = imageHeight / 2f;
      // With width 100 and three banners, Left places the slots at x 50, 160 and 270, and Right at
      // 270, 160 and 50 inside the 320-wide panel; y is always half the height.
      var posX = alignment == Alignment.Right ? width - halfWidth : halfWidth;
      for (int i = 0; i < wrapper.BannerCount; i++)
      {
        var slot = bannerSlots[i];
        var rectTransform = slot.gameObject.GetComponent<RectTransform>();
        rectTransform.anchoredPosition = new Vector2(posX, halfHeight);
        rectTransform.sizeDelta = new Vector2(imageWidth, imageHeight);

        if (alignment == Alignment.Right)
        {          
          posX -= 10 + imageWidth;
        }
        else
        {          
          posX += 10 + imageWidth;
        }
      }
    }

    private PlatformConfig GetPlatformConfig(BannerApiWrapper.Platforms platform)
    {
      // The first entry for the platform wins, and null is returned when there is none.
      foreach (var config in platformConfigs)
      {
        if (config.platform == platform)
        {
          return config;
        }
      }

      return null;
    }

    public Resolution GetCurrentResolution()
    {
      return new Resolution
      {
        height = Screen.height,
        width = Screen.width
      };
    }

    private static BannerApiWrapper.Platforms GetCurrentPlatform()
    {
      // The platform is always reported as iOSAppStore, whatever the device.
      return BannerApiWrapper.Platforms.iOSAppStore;
    }
  }
}
