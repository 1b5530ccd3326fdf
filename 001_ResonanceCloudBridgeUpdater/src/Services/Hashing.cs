/*
 * Hashes a file's contents with SHA-256 and returns the digest as uppercase hex, which MainWindow
 * compares against the payload.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ResonanceCloudBridgeUpdater.Services;

internal static class Hashing
{
    public static string Sha256Hex(string file)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
