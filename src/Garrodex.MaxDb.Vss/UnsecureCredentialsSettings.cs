/*
 * Plain-text username and password, XML-serialized under a credentials root element.
 */
using System;
using System.Xml.Serialization;

namespace Garrodex.MaxDb.Vss;


[Serializable]
[XmlRoot("credentials")]
public class UnsecureCredentialsSettings
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}
