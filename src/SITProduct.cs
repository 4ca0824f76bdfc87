namespace VeldaFen
{
    using System.Collections.Generic;

    /// <summary>
    /// An installed product, as SITSettings.GetInstalledProducts finds it, with its custom fields.
    /// </summary>
    class SITProduct
    {
        public string strProductName = "";
        public string strIxleTroProductId = "";
        public string[] blProdId;
        public List<SITCustomField> SITCustomFields = new List<SITCustomField>();
    }

    class SITCustomField
    {
        public SITProduct sitProduct;
        public string strFieldName = "";

        public SITCustomField(SITProduct sitProduct)
        {
            this.sitProduct = sitProduct;
        }
    }
}
