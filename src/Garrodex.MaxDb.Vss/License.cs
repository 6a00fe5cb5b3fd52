/*
 * Wraps license bytes together with a text of key=value lines and exposes known keys as
 * properties. Each value property indexes the dictionary directly and throws KeyNotFoundException
 * when its key is missing, so callers check the matching Has property first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garrodex.MaxDb.Vss;

public class License
{
    private readonly Dictionary<string, string> _licenseProperties;

    public License(byte[] licenseData)
    {
        _licenseProperties = new Dictionary<string, string>();
        LicenseData = licenseData;
        Empty = true;
    }

    public byte[] LicenseData { get; }

    public bool Empty { get; }

    public License() : this([])
    {
    }

    /// <summary>
    /// Empty stays true and nothing is stored when the bytes are empty or the text is blank. Once
    /// text is present, Empty becomes false even if no line parsed.
    /// </summary>
    public License(byte[] licenseData, string parsedLicenseData) : this()
    {
        if (licenseData.Length == 0)
        {
            return;
        }

        LicenseData = licenseData;

        if (string.IsNullOrWhiteSpace(parsedLicenseData))
        {
            return;
        }

        foreach (var licenseAttributes in parsedLicenseData.Split('\n'))
        {
            // A line with no '=' or with more than one is skipped. For "Edition"="Pro", only the
            // surrounding double quotes are trimmed, giving the key Edition with the value Pro.
            var valueSplit = licenseAttributes.Split('=');

            if (valueSplit.Length != 2)
            {
                continue;
            }

            var key = valueSplit[0].Trim('"');
            var value = valueSplit[1].Trim('"');
            // Add throws ArgumentException when a key appears twice.
            _licenseProperties.Add(key, value);
           
        }

        Empty = false;
    }

    public string InstanceKey => _licenseProperties["InstanceKey"];

    public bool HasInstanceKey => _licenseProperties.ContainsKey("InstanceKey");

    /// <summary>
    /// The stored value must be exactly eight digits, read as year, month and day. Anything else
    /// makes ParseExact throw FormatException.
    /// </summary>
    public DateTime ExpirationDate =>
        DateTime.ParseExact(_licenseProperties["ExpirationDate"], "yyyyMMdd", CultureInfo.InvariantCulture);

    public bool HasExpirationDate => _licenseProperties.ContainsKey("ExpirationDate");

    public string Edition => _licenseProperties["Edition"];
    public bool HasEdition => _licenseProperties.ContainsKey("Edition");

    public string CustomerNo => _licenseProperties["CustomerNo"];
    public bool HasCustomerNo => _licenseProperties.ContainsKey("CustomerNo");

    public string Identifier => _licenseProperties["Identifier"];
    public bool HasIdentifier => _licenseProperties.ContainsKey("Identifier");

    public bool HasVersion => _licenseProperties.ContainsKey("Version");
    public string Version => _licenseProperties["Version"];
}
