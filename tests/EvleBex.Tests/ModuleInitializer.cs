namespace System.Runtime.CompilerServices;

/// <summary>
/// Test derlemesinin kendi ModuleInitializer niteligi (TestKoku kullanir).
///
/// EvleBex.Core holds a polyfill copy that its InternalsVisibleTo shows here too, so the runtime's
/// one is ambiguous.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class ModuleInitializerAttribute : Attribute;
