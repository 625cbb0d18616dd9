/*
 * Shows the banner on a mesh by writing the material's color and main texture. Start caches the
 * renderer before base.Start, which reads the color.
 */
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
  public class QuadBannerSlot : BannerSlot
  {
    private MeshRenderer quadRenderer;

    public override void Start()
    {
      quadRenderer = gameObject.GetComponent<MeshRenderer>();
      base.Start();
    }

    protected override Color GetImageColor()
    {
      return quadRenderer.material.color;
    }

    protected override void SetImageColor(Color color)
    {
      quadRenderer.material.color = color;
    }

    protected override void SetSprite(Sprite sprite)
    {
      quadRenderer.material.mainTexture = sprite.texture;
    }
  }
}
