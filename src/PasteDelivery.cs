/*
 * Pastes by way of the clipboard, using injected callbacks for every side effect. It waits for
 * modifier keys to be released, writes the clipboard with retries while it is locked, waits for
 * the content to stay available, and then injects the paste. The target is checked again at each
 * stage, and the result says at which stage delivery stopped.
 */
using System; using System.Threading.Tasks;
namespace BelvoFen
{
    internal static class PasteDelivery
    {
        /// <summary>
        /// The COMException error code that is retried as a clipboard held open elsewhere.
        /// </summary>
        private const int ClipboardCannotOpen = -2147221040;

        internal static async Task<DeliveryResult> Execute(Func<bool> allowed, Func<bool> modifiers, Func<Task> delay, Action write, Func<bool> inject,
            Func<bool> clipboardAvailable = null, Func<bool> clipboardUnchanged = null, Func<Task> clipboardDelay = null, Func<bool> prepareTarget = null)
        {
            await delay();
            // Waits up to 30 more delays for held modifier keys to be released.
            for (int i=0;i<30&&modifiers();i++) await delay();
            if (modifiers()||(prepareTarget!=null&&!prepareTarget())||!allowed()) return DeliveryResult.TargetChanged;
            for (int attempt=0;;attempt++)
            {
                // A locked clipboard allows five attempts in all. Any other exception, or a fifth
                // failure, propagates.
                try { write(); break; } catch (System.Runtime.InteropServices.COMException x) when (x.ErrorCode==ClipboardCannotOpen && attempt<4)
                { await delay(); if (modifiers()||!allowed()) return DeliveryResult.TargetChanged; }
            }
            int stable=0;
            // Needs 20 successive available checks within 100 polls; a single unavailable check
            // resets the count.
            for (int i=0;i<100&&stable<20;i++)
            {
                await (clipboardDelay??delay)();
                if (modifiers()||!allowed()) return DeliveryResult.TargetChangedAfterCopy;
                if (clipboardUnchanged!=null&&!clipboardUnchanged()) return DeliveryResult.ClipboardReplaced;
                stable=clipboardAvailable==null||clipboardAvailable()?stable+1:0;
            }
            if (stable<20) return DeliveryResult.ClipboardBusyAfterCopy;
            if (modifiers()||!allowed()) return DeliveryResult.TargetChangedAfterCopy;
            if (clipboardUnchanged!=null&&!clipboardUnchanged()) return DeliveryResult.ClipboardReplaced;
            return inject()?DeliveryResult.Pasted:DeliveryResult.PasteFailed;
        }
    }
}
