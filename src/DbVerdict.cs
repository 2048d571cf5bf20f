/*
 * Defines a two-valued verdict whose default value is Pass.
 */
using System.Security.Cryptography;

namespace DeviceBattery;

public enum DbVerdict { Pass, Eat }
