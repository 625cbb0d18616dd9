/*
 * Exercises the banner slots of a scene built by ExampleHost by stepping the engine loop with
 * fixed frame times. One test checks that slots start switched off, and that setting an image
 * fades the old picture out, swaps it and fades back in. The other checks that Disable either
 * fades the slots out before deactivating them or deactivates them at once. Show is shared by both
 * tests to bring every slot to a fully visible sprite before the behaviour under test begins.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zallelia.Dbtool.Client;

public class SlotTests : HostTest
{
    [Fact]
    public void SlotWithoutBannerSwitchesOffAndSetImageFadesOutSwapsAndFadesIn()
    {
        var system = ExampleHost.BuildScene();
        // A fixed fade time makes the alpha seen after a known frame time predictable.
        system.fadeTime = 0.2f;
        EngineLoop.RunFrame(0.02f);
        // No image has been set yet, so every slot is expected to be inactive.
        Assert.All(system.bannerSlots, slot => Assert.False(slot.gameObject.activeSelf));

        var first = Show(system);
        var second = NewSprite();
        foreach (var slot in system.bannerSlots) slot.SetImage(second);
        // One 0.05 s frame is a quarter of the 0.2 s fade, so alpha should drop from 1 to 0.75
        // while the old texture is still shown.
        EngineLoop.RunFrame(0.05f);
        Assert.All(system.bannerSlots, slot => Assert.Equal(0.75f, Alpha(slot), 3));
        Assert.All(system.bannerSlots, slot => Assert.Same(first.texture, Picture(slot)));

        // The swap is only seen once the new texture is in place and alpha is back at 1.
        RunUntil(() => system.bannerSlots.All(slot => Picture(slot) == second.texture && Alpha(slot) == 1f));
    }

    [Fact]
    public void DisableFadesSlotsOutBeforeSwitchingThemOffOrSwitchesThemOffAtOnce()
    {
        var system = ExampleHost.BuildScene();
        system.fadeTime = 0.2f;
        EngineLoop.RunFrame(0.02f);
        Show(system);

        // With fading, enabled clears at once but the slots stay active and fade before switching
        // off.
        system.Disable(true);
        Assert.False(system.enabled);
        EngineLoop.RunFrame(0.05f);
        Assert.All(system.bannerSlots, slot => Assert.True(slot.gameObject.activeSelf && Alpha(slot) < 1f));
        RunUntil(() => system.bannerSlots.All(slot => !slot.gameObject.activeSelf && Alpha(slot) == 0f));

        Show(system);
        // Without fading, the slots are checked straight away with no frame run, so they must
        // already be off at alpha 0.
        system.Disable(false);
        Assert.All(system.bannerSlots, slot => Assert.False(slot.gameObject.activeSelf));
        Assert.All(system.bannerSlots, slot => Assert.Equal(0f, Alpha(slot)));
    }

    /// Sets a new sprite into every slot and waits until each has faded in.
    private static Sprite Show(BannerSystem system)
    {
        var sprite = NewSprite();
        foreach (var slot in system.bannerSlots) slot.SetImage(sprite);
        RunUntil(() => system.bannerSlots.All(slot => slot.gameObject.activeSelf && Picture(slot) == sprite.texture && Alpha(slot) == 1f));
        return sprite;
    }

    private static Sprite NewSprite()
    {
        // Each call makes a new texture, so comparing textures tells sprites apart; the pivot is
        // the centre of the 334×156 rect.
        return Sprite.Create(new Texture2D(334, 156), new Rect(0f, 0f, 334f, 156f), new Vector2(167f, 78f), 100f, 0, SpriteMeshType.FullRect);
    }
}
