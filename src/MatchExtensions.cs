/*
 * Maps any string to a fixed Guid. The string's bytes under the default encoding are MD5-hashed,
 * and the 16-byte digest fills the Guid exactly, so equal strings always yield equal Guids.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Model;

public static class MatchExtensions
{
    public static Guid ToGuid(this string id)
    {
        using var provider = new MD5CryptoServiceProvider();
        var inputBytes = Encoding.Default.GetBytes(id);
        return new Guid(provider.ComputeHash(inputBytes));
    }
}
