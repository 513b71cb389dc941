/*
 * Enumerates eight outcomes, Allowed first, that a device-binding or trial check can report.
 */
using System.Security.Cryptography;

namespace SalesAssistant.Core;

public enum DeviceBindingStatus { Allowed, MissingBinding, InvalidBinding, InvalidDevice, DifferentDevice, TrialExpired, ClockError, InvalidTrialState }
