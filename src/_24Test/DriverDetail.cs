namespace _24Test
{
    /// <summary>
    /// One driver entry of DriverDetails.
    /// </summary>
    public class DriverDetail
    {
    }
}
