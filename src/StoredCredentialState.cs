/*
 * Enumerates four stored credential states, numbered from zero starting at None.
 */
using System.Security.Cryptography;

namespace ZenvaLix.Desktop;

public enum StoredCredentialState
{
    None,
    Usable,
    Unbound,
    Unreadable,
}
