/*
 * Declares a four-state task status and three single-method read interfaces that return registry
 * values, file values and a loaded protection state.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

internal enum BxTaskState { Enabled, Disabled, Missing, Unknown }
internal interface IGuardRegistry { GuardRegistryValue Read(string name); }
internal interface IGuardFiles { GuardFileValue Read(string path); }
internal interface IGuardStateStore { GuardProtectionState Load(); }
