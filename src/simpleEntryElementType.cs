[System.Serializable()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public enum simpleEntryElementType {
    
    /// <remarks/>
    @string,
    
    /// <remarks/>
    @uint,
    
    /// <remarks/>
    binary,
    
    /// <remarks/>
    date,
}
