using System;
using System.Xml;
using System.Xml.Serialization;

namespace CustomXmlSerialization
{
    /// <summary>
    /// Deprecation was added after profiling of the XmlIncludeBase and the xmlSerializer.XmlChild module
    /// narrowed our performance drain down to the bloated subtype searching;  this tag causes us
    /// to override and not examine base classes, neighborign classes, ancestors or descendants.  
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlIgnoreBaseTypeAttribute : System.Attribute
    {
        /// <summary>
        /// Applies a marker to serializer infrastructure to inform it that it should not try 
        /// to examine subtypes of this class
        /// </summary>
        public XmlIgnoreBaseTypeAttribute()
        {
        }
    }

    /// <summary>
    /// Attribute that maps a standard serializable class to the custom serialization engine
    /// The only fields required to use this attribute are a cachetype and graphSerialization setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class CustomXmlSerializationOptionsAttribute : System.Attribute
    {
        /// <summary>
        /// Creates a custom serialization attribute which maps a normally
        /// serializable object to the Custom Xml serialization engine
        /// </summary>
        /// <param name="useTypeCache">Whether or not a class'serialization metadata should be cached for faster future deserialization</param>
        /// <param name="useGraphSerialization">Whether or not an object should be examined and serialized for each occasion where its referenced or just for each unique references</param>
        public CustomXmlSerializationOptionsAttribute(bool useTypeCache, bool useGraphSerialization)
        {
            // The constructor arguments are stored straight into the options object that is
            // created when the attribute is constructed.
            this.SerializationOptions.UseTypeCache = useTypeCache;
            this.SerializationOptions.UseGraphSerialization = useGraphSerialization;
        }

        /// <summary>
        /// The serialization options to be used in conjunction with the class to which this attribute is applied for custom xml serialization
        /// </summary>
        public CustomXmlSerializer.SerializationOptions SerializationOptions = new CustomXmlSerializer.SerializationOptions();
    }


    /// <summary>
    /// An attribute meant for writing serializable classes which can exist with polymorphism.  
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlSerializeAsCustomTypeAttribute : System.Attribute
    {

        /// <summary>
        /// Initializes the attribute
        /// </summary>
        public XmlSerializeAsCustomTypeAttribute()
        {
        }


    }
}
