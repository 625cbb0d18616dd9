/*
 * Fades one banner image in and out, with the subclass supplying how its color and sprite are read
 * and written. SetImage and Hide start a fade by setting sourceAlpha, targetAlpha and
 * currentFadeTime through Fade, and Update advances that fade each frame. When a fade out ends,
 * Update either swaps in the queued nextSprite and fades it in, or deactivates the object if
 * nothing is queued.
 */
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
  public abstract class BannerSlot : MonoBehaviour
  {
    public Banner banner;

    public float FadeTime { get; set; }

    public BannerApiWrapper Wrapper{get; set;}

    protected Sprite nextSprite;

    protected float currentFadeTime;

    protected float sourceAlpha;

    protected float targetAlpha;

    protected abstract void SetSprite(Sprite sprite);

    protected abstract void SetImageColor(Color color);

    protected abstract Color GetImageColor();

    public virtual void Start()
    {
      if (banner == null || string.IsNullOrEmpty(banner.BannerUrl))
      {
        Disable();
        return;
      }

      // With currentFadeTime at zero, the first Update settles the start state: a visible image
      // (alpha above the default sourceAlpha of 0) is pinned to alpha 1, while an alpha of 0 leads
      // to Disable.
      targetAlpha = GetImageColor().a;
    }
    public void Update()
    {      
      currentFadeTime -= Time.deltaTime;
      if (currentFadeTime > 0)
      {
        var col = GetImageColor();
        // Progress runs from 0 to 1 as the remaining time falls, over the duration Fade scaled by
        // the alpha distance; with FadeTime 2, a full fade and 0.5 s left, alpha is three quarters
        // of the way to the target.
        col.a = Mathf.Lerp(sourceAlpha, targetAlpha, 1.0f - (currentFadeTime / (FadeTime * Mathf.Abs(targetAlpha - sourceAlpha))));
        SetImageColor(col);
        return;
      }

      // A finished fade in pins alpha to 1, and this keeps running each frame while the slot stays
      // idle.
      if (targetAlpha > sourceAlpha)
      {
        FadeInFinished();
        return;
      }

      // A fade out with nothing queued, as from Hide, ends with the slot deactivated.
      if (nextSprite == null)
      {
        Disable();
        return;
      }

      FadeOutFinished();
      ChangeSprite(nextSprite);
      // Clearing the queue means the next fade out without a new image disables the slot.
      nextSprite = null;
    }
    public void SetImage(Sprite image)
    {      
      // A visible image first fades out and the new sprite waits in nextSprite; an invisible one
      // is swapped at once and faded in.
      if (GetImageColor().a > 0)
      {
        nextSprite = image;
        Fade(0);
      }
      else
      {
        ChangeSprite(image);
      }
    }
    public void Hide()
    {
      Fade(0);
    }
    public void Disable()
    {
      targetAlpha = 0;
      currentFadeTime = 0;
      FadeOutFinished();
      gameObject.SetActive(false);
    }
    public void BannerClicked()
    {
      if (banner != null)
      {
        // Wrapper must already be assigned, as BannerSystem does at Start.
        Wrapper.BannerClicked(banner);
      }
    }
    private void ChangeSprite(Sprite sprite)
    {
      gameObject.SetActive(true);
      SetSprite(sprite);
      Fade(1);
    }
    private void Fade(float toAlpha)
    {
      sourceAlpha = GetImageColor().a;
      targetAlpha = toAlpha;
      // Duration scales with the alpha distance: FadeTime 2 going from alpha 0.25 to 0 takes 0.5
      // s.
      currentFadeTime = FadeTime * Mathf.Abs(toAlpha - GetImageColor().a);
    }
    public void FadeOutFinished()
    {
      var col = GetImageColor();
      col.a = 0;
      SetImageColor(col);
    }
    private void FadeInFinished()
    {
      var col = GetImageColor();
      col.a = 1;
      SetImageColor(col);
    }
  }
}
