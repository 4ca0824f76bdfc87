namespace VeldaFen
{
    /// <summary>
    /// The Management Console API version handed to GarroviaApiLibrary.
    /// </summary>
    enum MCAPI_ProductType
    {
        GarroviaOptical = 2,
    }
}
