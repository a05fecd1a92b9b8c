namespace System.Runtime.CompilerServices;

/// <summary>
/// The test assembly's own ModuleInitializer attribute: EvleBex.Core holds a polyfill copy that its
/// InternalsVisibleTo shows here too, so the runtime's one is ambiguous (used by TestKoku).
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class ModuleInitializerAttribute : Attribute;
