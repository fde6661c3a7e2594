/*
 * Sealed exception for save-sync failures, built from a message alone, without an inner exception.
 */
using System;

namespace Melrizo.Services.SaveSync;

public sealed class SaveSyncException(string message) : Exception(message);
