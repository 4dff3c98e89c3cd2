/*
 * Decodes licence keys in two formats chosen purely by length: 49 characters for version 1 and 43
 * for version 2. Each decoder extracts the dates and the type or plan, then picks a byte set from
 * a list of nine comma-separated numbers, by key type for version 1 and by plan for version 2. It
 * verifies the generator part against that byte set with PkvKeyVerifier and derives the status
 * from the match result and the validity dates.
 */
using AppSoftware.LicenceEngine.Common;
using AppSoftware.LicenceEngine.KeyVerification;
using OBVATO.Cat.Core.Exceptions;
using System;
using System.Linq;

namespace OBVATO.Cat.Core.Instance;

/// <summary>
/// Reads a licence key into a LicenseKeyInfo. Parse failures are never thrown to the caller; they
/// come back as an Incorrect result on the Personal plan. As a <see cref="LicenseKeys.ILicenseKeyParser"/> it
/// hands the same result over as a <see cref="LicenseKeys.ResolvedLicenseKey"/>.
/// </summary>
public class LicenseKeyParser : ILicenseKeyParser, LicenseKeys.ILicenseKeyParser
{   
    /// <summary>
    /// Raw version 1 fields as substrings; any of them is null when the key is too short to contain
    /// it.
    /// </summary>
    private record KeyStructureV1(string? GeneratorPart, string? KeyTypePart, string? ValidFromPart, string? ValidToPart);

    /// <summary>
    /// Shared failure result: MinValue dates, Personal plan, Incorrect status, not matching, with
    /// the reason in notes.
    /// </summary>
    private static LicenseKeyInfo GetInvalidKey(string key, string notes, LicenseKeyAlgorithm licenseKeyAlgorithm = LicenseKeyAlgorithm.Unknown)
        => new LicenseKeyInfo(key, licenseKeyAlgorithm, DateOnly.MinValue, DateOnly.MinValue, Plan.Personal, LicenseKeyStatus.Incorrect, false, notes);

    /// <summary>
    /// Checks run in order. A non-matching key is Incorrect whatever its dates, and a range with
    /// validTo on or before validFrom is Incorrect before Future or Expired are considered. For
    /// example, a validFrom ten days ahead gives Future, and a validTo of yesterday gives Expired.
    /// </summary>
    private static LicenseKeyStatus GetStatus(bool isKeyMatching, DateOnly validFrom, DateOnly validTo)
    {
        if (!isKeyMatching)
        {
            return LicenseKeyStatus.Incorrect;
        }
        
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        if (validTo <= validFrom)
        {
            return LicenseKeyStatus.Incorrect;
        }
        
        if (validFrom.DayNumber > today.DayNumber)
        {
            return LicenseKeyStatus.Future;
        }
        
        if (validTo < today)
        {
            return LicenseKeyStatus.Expired;
        }
        
        if (today >= validFrom && today <= validTo)
        {
            return LicenseKeyStatus.Valid;
        }
        
        return LicenseKeyStatus.Incorrect;
    }

    public LicenseKeyInfo ParseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return GetInvalidKey("", "License key was not provided.");
        }

        // Only the length selects the format and the content is not inspected here, so a
        // 45-character key is rejected as an invalid length.
        var licenseKeyAlgorithm = key.Length switch
        {
            49 => LicenseKeyAlgorithm.Version1,
            43 => LicenseKeyAlgorithm.Version2,
            _ => LicenseKeyAlgorithm.Unknown
        };

        return licenseKeyAlgorithm switch
        {
            LicenseKeyAlgorithm.Version1 => DecodeKeyVersion1(key),
            LicenseKeyAlgorithm.Version2 => DeocdeKeyVersion2(key),
            _ => GetInvalidKey(key, "Invalid length of the key.")
        };
    }

    /// <summary>
    /// Explicit implementation for the LicenseKeys interface, wrapping the same parse result via
    /// ResolvedLicenseKey.From.
    /// </summary>
    LicenseKeys.ResolvedLicenseKey LicenseKeys.ILicenseKeyParser.ParseKey(string key)
        => LicenseKeys.ResolvedLicenseKey.From(ParseKey(key));

    private static LicenseKeyInfo DecodeKeyVersion1(string key)
    {
        try
        {
            // ParseKey routes only 49-character keys here, so every part of the split is present.
            var keyStructureV1 = SplitKey(key);

            var keyType = KeyType.Unknown;

            if (keyStructureV1.KeyTypePart == "52")       // "52" represents "R" in HEX
            {
                keyType = KeyType.RegistrationKey;
            }   
            else if (keyStructureV1.KeyTypePart == "4C") // "4C" represents "L" in HEX
            {
                keyType = KeyType.LicenseKey;
            }
            
            // Registration keys are rejected before any signature check, which leaves only license
            // keys to verify.
            if (keyType == KeyType.RegistrationKey)
            {
                return GetInvalidKey(key, "This is a registration key - not supported anymore.", LicenseKeyAlgorithm.Version1);
            }

            if (keyType == KeyType.Unknown)
            {
                return GetInvalidKey(key, "Unknown type of key.", LicenseKeyAlgorithm.Version1);
            }

            var isKeyMatching = IsKeyMatching(keyStructureV1.GeneratorPart ?? "", keyType);

            var validFrom = DateOnly.MinValue;

            if (keyStructureV1.ValidFromPart != null)
            {
                // Hex day count from the start of 2000; for example, "0000FF" is 255 days after
                // that start. A non-hex part throws and is caught below.
                int numberOfElapsedDays = int.Parse(keyStructureV1.ValidFromPart, System.Globalization.NumberStyles.HexNumber);
                validFrom = DateOnly.FromDateTime(new DateTime(2000, 1, 1).AddDays(numberOfElapsedDays));
            }

            var validTo = DateOnly.MinValue;

            if (keyStructureV1.ValidToPart != null)
            {
                int numberOfElapsedDays = int.Parse(keyStructureV1.ValidToPart, System.Globalization.NumberStyles.HexNumber);
                validTo = DateOnly.FromDateTime(new DateTime(2000, 1, 1).AddDays(numberOfElapsedDays));
            }

            // Every version 1 license key maps to the Enterprise plan, although its signature is
            // checked against the license key byte set rather than a plan-specific one.
            var plan = Plan.Enterprise;

            var status = GetStatus(isKeyMatching, validFrom, validTo);

            return new LicenseKeyInfo(key, LicenseKeyAlgorithm.Version1, validFrom, validTo, plan, status, isKeyMatching, "");
        }
        catch (Exception e)
        {
            return GetInvalidKey(key, $"Failed to parse the key: {e.Message}", LicenseKeyAlgorithm.Version1);
        }
    }

    private static LicenseKeyInfo DeocdeKeyVersion2(string key)
    {
        try
        {            
            // 43 position indexes, one per character of a version 2 key, handed to
            // KeyUtils.RestorePositions before the fields are sliced.
            var keyPositions = new int[] { 10, 24, 6, 37, 33, 21, 18, 2, 35, 25, 31, 34, 40, 30, 17, 22, 38, 5, 8, 
                                                13, 36, 23, 32, 16, 19, 27, 20, 7, 3, 15, 4, 11, 29, 9, 12, 39, 28, 
                                                42, 1, 14, 0, 41, 26 };

            string originalKey = KeyUtils.RestorePositions(key, keyPositions);

            // After restoring, the key is sliced as 1 algorithm character, 32 generator characters
            // (1-32), 4 date characters (33-36), 3 day-count characters (37-39) and 3 plan
            // characters (40-42), covering all 43.
            var algorithm = KeyUtils.DecodeAlgorithm(originalKey.Substring(0, 1));
            var generatorPart = originalKey.Substring(1, 32);
            var validFrom = KeyUtils.DecodeDate(originalKey.Substring(33, 4));
            var numberOfDays = KeyUtils.DecodeNumberOfDays(originalKey.Substring(37, 3));
            // The end date is the start date plus the decoded day count, so a count of zero yields
            // an Incorrect status in GetStatus.
            var validTo = validFrom.AddDays(numberOfDays); 
            var plan = KeyUtils.DecodePlan(originalKey.Substring(40, 3));

            var isMatching = IsKeyMatching(generatorPart, plan);
            var status = GetStatus(isMatching, validFrom, validTo);

            return new LicenseKeyInfo(key, LicenseKeyAlgorithm.Version2, validFrom, validTo, plan, status, isMatching, "The key is valid.");
        }
        catch (Exception e)
        {
            return GetInvalidKey(key, $"Failed to parse the key: {e.Message}", LicenseKeyAlgorithm.Version2);
        }
    }

    private static KeyByteSet[] ParseKeyByteSet(string input)
    {
        // Expects exactly nine comma-separated byte values. A non-numeric value or one over 255
        // throws from byte.Parse, and a wrong count throws a CatException; both IsKeyMatching
        // callers turn either failure into false.
        var numbers = input.Split(",".ToCharArray()).Select(i => byte.Parse(i)).ToArray();
        if (numbers.Length != 9)
        {
            throw new CatException("9 numbers expected for decoding the key.");
        }

        return new KeyByteSet[]
        {
            new KeyByteSet(1, numbers[0], numbers[1], numbers[2]),
            new KeyByteSet(2, numbers[3], numbers[4], numbers[5]),
            new KeyByteSet(3, numbers[6], numbers[7], numbers[8])
        };
    }

    private static bool IsKeyMatching(string generatorPart, Plan plan)
    {
        try
        {
            // Any plan other than the three listed throws, so it counts as not matching.
            var keyByteSets = plan switch
            {
                Plan.Personal => ParseKeyByteSet("<PERSONAL_KEY_BYTE_SET>"),
                Plan.Business => ParseKeyByteSet("<BUSINESS_KEY_BYTE_SET>"),
                Plan.Enterprise => ParseKeyByteSet("<ENTERPRISE_KEY_BYTE_SET>"),
                _ => throw new CatException("Invalid plan.")
            };

            return IsKeyValid(generatorPart, keyByteSets);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsKeyMatching(string generatorPart, KeyType keyType)
    {
        try
        {
            var keyByteSets = keyType switch
            {
                KeyType.RegistrationKey => ParseKeyByteSet("<REGISTRATION_KEY_BYTE_SET>"),
                KeyType.LicenseKey => ParseKeyByteSet("<LICENSE_KEY_BYTE_SET>"),
                _ => throw new CatException("Invalid key type.")
            };

            return IsKeyValid(generatorPart, keyByteSets);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsKeyValid(string generatorPart, KeyByteSet[] keyByteSets)
    {
        try
        {
            var keyVerifier = new PkvKeyVerifier();
            // Verifies the trimmed generator part. Only the KeyIsValid result counts as a match;
            // any other result or exception gives false.
            var keyVerificationResult = keyVerifier.VerifyKey(generatorPart?.Trim(), keyByteSets, 8, null);

            return keyVerificationResult == PkvKeyVerificationResult.KeyIsValid;
        }
        catch
        {
            return false;
        }
    }

    private static KeyStructureV1 SplitKey(string key)
    {        
        string? generatorPart = null;
        string? keyTypePart = null;
        string? validFromPart = null;
        string? validToPart = null;

        // Each field is taken only when the key is long enough; characters 32, 35 and 42 fall
        // between fields and are skipped.
        if (key.Length >= 32) 
        {
            generatorPart = key.Substring(0, 32);
        }

        if (key.Length >= 35) 
        {
            keyTypePart = key.Substring(33, 2);
        }

        if (key.Length >= 42) 
        {
            validFromPart = key.Substring(36, 6);
        }

        if (key.Length >= 49) 
        {
            validToPart = key.Substring(43, 6);
        }
                
        return new KeyStructureV1(generatorPart, keyTypePart,
                                    validFromPart, validToPart);
    }
}
