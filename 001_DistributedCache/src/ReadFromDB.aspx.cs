/*
 * Compares the time for 1000 reads of the same text from three sources, writing each total in
 * seconds: Test.txt on disk, the SimpleCache entry under "Key", and the data column of row id 1 in
 * the test table of the QuestionAnswer database. Page_Load runs them in that order, so the output
 * lines follow it. Only the cache test also writes the text it gathered.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using CacheAPI;

namespace DistributedCache
{
    public partial class ReadFromDB : System.Web.UI.Page
    {
        SimpleCache cache = new SimpleCache();

        protected void Page_Load(object sender, EventArgs e)
        {
            LoadFromDisk();
            LoadFromCache();
            LoadFromDB();
        }
        protected void LoadFromCache()
        {
            DateTime dt1 = System.DateTime.Now;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 1000; i++)
            {
                // An absent "Key" appends nothing, since this page never adds the entry itself.
                sb = sb.Append(Convert.ToString(cache.Get("Key")));
            }
            DateTime dt2 = System.DateTime.Now;

            // Reported in seconds, whereas the _Default page reports milliseconds for its 100
            // reads.
            Response.Write(String.Format("Reading from cache took <b>{0}</b> seconds in total", (dt2 - dt1).TotalSeconds));
            Response.Write("<br/><br/>");
            // Writes the whole concatenation, for example 1000 copies of the entry's text, or an
            // empty string when the key is absent.
            Response.Write(sb.ToString());
            
        }
        protected void LoadFromDisk()
        {
           
            DateTime dt1 = System.DateTime.Now;
            StringBuilder sb = new StringBuilder();
            string dependencyFilePath = Server.MapPath("Test.txt");
            for (int i = 0; i < 1000; i++)
            {
                // The file is read again in every iteration, so the total covers 1000 full reads
                // from disk.
                string content = File.ReadAllText(dependencyFilePath);
                sb = sb.Append(content);
            }
            DateTime dt2 = System.DateTime.Now;

            Response.Write(String.Format("Reading from disk took <b>{0}</b> seconds in total", (dt2 - dt1).TotalSeconds));
            Response.Write("<br/><br/>");

        }

        protected void LoadFromDB()
        {
            DateTime dt1 = System.DateTime.Now;
            StringBuilder sb1 = new StringBuilder();
            string sqlconString = System.Configuration.ConfigurationManager.ConnectionStrings["QuestionAnswer"].ConnectionString;
            // One connection serves all 1000 commands. Each reader is closed before the next
            // ExecuteReader, because a SqlConnection without MARS allows only one open reader at a
            // time.
            SqlConnection conn = new SqlConnection(sqlconString);
            conn.Open();
            for (int i = 0; i < 1000; i++)
            {
                SqlCommand comm = new SqlCommand("select data from test where id=1", conn);
                SqlDataReader dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    string content = dr["data"].ToString();
                    sb1 = sb1.Append(content);                    
                }
                dr.Close();
            }
            conn.Close();

            DateTime dt2 = System.DateTime.Now;

            Response.Write(String.Format("Reading from database took <b>{0}</b> seconds in total", (dt2 - dt1).TotalSeconds));
            Response.Write("<br/><br/>");

        }
    }
}
