[System.Serializable()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public partial class entryElement {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("entry")]
    public simpleEntryElement[] entry;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("entries")]
    public entryElement[] entries;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string name;
}
