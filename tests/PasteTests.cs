/*
 * Drives PasteDelivery.Execute with stub delegates, so each DeliveryResult can be forced without a
 * real clipboard, and checks how ShortcutSpec parses and falls back. Counters in the stubs show
 * how often the copy and the paste injection ran.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace BelvoFen.Tests
{
    public class PasteTests
    {
        /// <summary>
        /// This wait completes at once, so Execute's delays cost the tests nothing.
        /// </summary>
        static readonly Func<Task> Now = () => Task.CompletedTask;

        [Fact]
        public async Task DeliveryWritesWaitsForTheClipboardThenPastes()
        {
            int writes = 0, injects = 0;
            var result = await PasteDelivery.Execute(() => true, () => false, Now, () => writes++, () => { injects++; return true; });
            Assert.Equal(DeliveryResult.Pasted, result);
            Assert.Equal(1, writes);
            Assert.Equal(1, injects);
        }

        [Fact]
        public async Task DeliveryStopsWhenTheTargetOrClipboardChanges()
        {
            int polls = 0;
            // A false first delegate gives TargetChanged. A clipboardUnchanged probe that turns
            // false on its third poll gives ClipboardReplaced. An unavailable clipboard gives
            // ClipboardBusyAfterCopy, and a failed injection gives PasteFailed.
            Assert.Equal(DeliveryResult.TargetChanged,
                await PasteDelivery.Execute(() => false, () => false, Now, () => { }, () => true));
            Assert.Equal(DeliveryResult.ClipboardReplaced,
                await PasteDelivery.Execute(() => true, () => false, Now, () => { }, () => true, clipboardUnchanged: () => ++polls < 3));
            Assert.Equal(DeliveryResult.ClipboardBusyAfterCopy,
                await PasteDelivery.Execute(() => true, () => false, Now, () => { }, () => true, clipboardAvailable: () => false));
            Assert.Equal(DeliveryResult.PasteFailed,
                await PasteDelivery.Execute(() => true, () => false, Now, () => { }, () => false));
        }

        [Fact]
        public async Task BusyClipboardIsRetriedFiveTimesThenEscapes()
        {
            int writes = 0;
            // Every write throws a COMException with this HRESULT; Execute makes five attempts and
            // then lets the exception out.
            Action busy = () => { writes++; throw new COMException("busy", -2147221040); };
            await Assert.ThrowsAsync<COMException>(() => PasteDelivery.Execute(() => true, () => false, Now, busy, () => true));
            Assert.Equal(5, writes);
        }

        [Fact]
        public void ShortcutsNeedCtrlOrAltAndAKnownKey()
        {
            uint mods, key;
            Assert.True(ShortcutSpec.TryParse("Ctrl+Alt+F5", out mods, out key));
            // Ctrl+Alt combine to 3 and F5 maps to 116. Shift alone, a repeated modifier and a
            // lowercase key are all refused, and Effective falls back to the second spec when the
            // first has no key.
            Assert.Equal(3u, mods); Assert.Equal(116u, key);
            Assert.False(ShortcutSpec.TryParse("Shift+V", out mods, out key));
            Assert.False(ShortcutSpec.TryParse("Ctrl+Ctrl+V", out mods, out key));
            Assert.False(ShortcutSpec.TryParse("Ctrl+v", out mods, out key));
            Assert.Equal("Ctrl+Alt+V", ShortcutSpec.Effective("Alt+", "Ctrl+Alt+V"));
        }
    }
}
