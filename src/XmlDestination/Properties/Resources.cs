namespace CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination.Properties
{
    internal class Resources
    {
        /// <summary>The logo art is not in the sources: a blank placeholder of the PictureBox's size.</summary>
        internal static System.Drawing.Bitmap CalsaNexLogo
        {
            // Each get builds a new bitmap, so each caller owns and disposes it.
            get { return new System.Drawing.Bitmap(345, 107); }
        }
    }
}
