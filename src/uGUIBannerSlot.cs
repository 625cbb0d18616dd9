/*
 * Shows the banner through a UI Image, which RequireComponent guarantees, by setting its color and
 * sprite. The Image is cached before base.Start reads its color.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zallelia.Dbtool.Client
{
  [RequireComponent(typeof(Image))]
  public class uGUIBannerSlot : BannerSlot
  {
    private Image image;

    public override void Start()
    {
      image = gameObject.GetComponent<Image>();
      base.Start();
    }

    protected override Color GetImageColor()
    {
      return image.color;
    }
    protected override void SetImageColor(Color color)
    {
      image.color = color;
    }

    protected override void SetSprite(Sprite sprite)
    {
      image.sprite = sprite;
    }
  }
}
