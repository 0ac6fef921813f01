/*
 * Enumerations shared across the program: delivery outcomes, exit-save choices, and developer
 * search flags whose power-of-two values combine with bitwise OR.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace BelvoFen {
    enum DeliveryResult { Sent, TargetChanged, TargetChangedAfterCopy, ClipboardBusyAfterCopy, ClipboardReplaced, InputBlocked, Pasted, PasteFailed }
    enum ExitSaveChoice { Return, Retry, ExitWithoutSaving }
    [Flags] public enum DeveloperSearchFlags { None = 0, MatchCase = 1, WholeWord = 2, RegularExpression = 4 }
}
