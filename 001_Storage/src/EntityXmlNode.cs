/*
 * Turns a CRM entity collection into an XML tree: a result-set element holding one element per
 * entity, each with one formatted child per attribute. An attribute whose key ends in a listed
 * suffix is left out only when the entity also holds the key with that suffix cut off. A null
 * entity yields an element with no children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xrm.Sdk;

internal sealed class EntityXmlNode : ValueElement<Entity>
{
    private static List<string> AttributesToExclude = new List<string>
    {
        "businessunit",
        "transactioncurrency",
        "owner",
    };

    public EntityXmlNode(Entity entity, XmlDocument doc) : base("OrganizationOwner", entity, doc)
    {
        if (entity != null)
        {
            foreach (var attribute in entity.Attributes)
            {
                var exclusion = AttributesToExclude.Where(excl => attribute.Key.EndsWith(excl)).FirstOrDefault();
                // Only the first matching suffix in list order is tried; a key "xowner" is dropped
                // only if key "x" also exists.
                if (!(exclusion != null && entity.Attributes.ContainsKey(attribute.Key.Substring(0, attribute.Key.Length - exclusion.Length)))) 
                {
                    AppendChild(new FormattedValueElement(attribute, doc));
                }
            }
        }
    }
}

/// <summary>
/// The root of a result set: one EntityXmlNode per entity of the collection.
/// </summary>
internal sealed class EntityCollectionNode : ValueElement<EntityCollection>
{
    public EntityCollectionNode(EntityCollection collection, XmlDocument doc) : base("resultset", collection, doc)
    {
        foreach (var entity in collection.Entities)
        {
            AppendChild(new EntityXmlNode(entity, doc));
        }
    }
}
