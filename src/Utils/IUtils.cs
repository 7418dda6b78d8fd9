/*
 * Contract for helpers that parse enum values from strings and a DateTime from three timestamp
 * strings.
 */
using System;

namespace CydaTra.Utils
{
    public interface IUtils
    {
        bool TryParseEnum<TEnum>(string value, out TEnum result) where TEnum : struct;
        DateTime ParseTimestamp(string binaryTimestamp, string zonedTimeStamp, string timestamp);
    }
}
