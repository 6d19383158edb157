/*
 * Declares a sealed exception type that carries only a caller-supplied message.
 */
namespace Transferly;

/// <summary>
/// Handlers that catch InvalidOperationException also catch this type.
/// </summary>
public sealed class BluetoothRelayUnavailableException(string message) : InvalidOperationException(message);
