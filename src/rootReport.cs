/// <summary>
/// The report document: the signed report, its signature in integrity, and user_data, which the
/// signature leaves out.
/// </summary>
[System.Serializable()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.Xml.Serialization.XmlRootAttribute("root", IsNullable=false)]
public partial class rootReport {
    
    /// <remarks/>
    public entryElement report;
    
    /// <remarks/>
    public string integrity;
    
    /// <remarks/>
    public entryElement user_data;
}
