/*
 * Picks JSON or XML. XML is an alias of Xml, and Json is the default.
 */
namespace Allevik
{
  public enum SerializationType
  {
    Json,
    Xml,
    XML = Xml
  }
}
