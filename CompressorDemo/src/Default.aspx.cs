/*
 * On each page load, builds a fixed set of comma-separated rows (a header and seven records),
 * passes them to a compressor, and writes the returned bytes to a fixed file path.
 */
namespace CompressorDemo
{
    using System;

    public class Default : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Each string is one CSV line: the first names nine columns, and every later row gives
            // nine values in that order.
            string[] source = { "Category,Size,Color,Destination,Business Type,Country,Price,Quantity,Discount",
                    "Accessories,262 oz,red,Australia,Specialty Bike Shop,Australia,174,225,23",
                    "Accessories,214 oz,yellow,Canada,Specialty Bike Shop,Canada,502,90,17",
                    "Accessories,147 oz,white,France,Specialty Bike Shop,France,242,855,37",
                    "Accessories,112 oz,yellow,Germany,Specialty Bike Shop,Germany,102,897,42",
                    "Accessories,256 oz,red,United Kingdom,Specialty Bike Shop,United Kingdom,126,115,44",
                    "Accessories,278 oz,yellow,United States,Specialty Bike Shop,United States,1246,88,47",
                    "Accessories,8 oz,green,Australia,Value Added Reseller,Australia,680,66,80"};
            var encoded = Obrevik.CSVCompressor.Compress(source);
            // WriteAllBytes creates or overwrites the file, so each request replaces the earlier
            // output.
            System.IO.File.WriteAllBytes("D:\\data.ocsv", encoded);
        }
    }
}
