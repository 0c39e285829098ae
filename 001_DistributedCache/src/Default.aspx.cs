/*
 * Times repeated reads of the text in Test.txt beside the page from two stores: the application's
 * ASP.NET Cache and a SimpleCache object, both under the key "Key". On each request, Page_Load
 * checks both stores. A miss fills that store from the file and writes nothing, while a hit reads
 * the entry 100 times and writes the elapsed milliseconds, so timings appear only from the next
 * request on. The SimpleCache entry is added with the file path, a sliding window and
 * onRemoveCallback. That callback reloads the text when the reason is DependencyChanged and
 * deletes a leftover entry after expiry or removal.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Web.Caching;
using System.IO;
using System.Collections.Generic;
using System.Web.Management;
using System.Data.SqlClient;
using System.Text;
using CacheAPI;

namespace DistributedCache
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// The delegate handed to Add binds onRemoveCallback to this page instance, so the callback
        /// later works through this same field and this page's Server.
        /// </summary>
        SimpleCache cache = new SimpleCache();

        protected void Page_Load(object sender, EventArgs e)
        {
            LoadFromAspnetCache();
            LoadFromDistributeCache();
        }
        protected void LoadFromDistributeCache()
        {
            string _cachedData = cache.Get("Key") as string;
            if (_cachedData == null)
            {
                string dependencyFilePath = Server.MapPath("Test.txt");
                Object obj = GetObjectFromFile(dependencyFilePath); 
               
                // TimeSpan(0,5,10) is 5 min 10 s, given as the sliding window, while
                // Cache.NoAbsoluteExpiration sets no fixed end time.
                cache.Add("Key", obj, dependencyFilePath, Cache.NoAbsoluteExpiration, new TimeSpan(0,5,10), CacheItemPriority.Normal, new CacheItemRemovedCallback(onRemoveCallback));
            }
            else
            {
                DateTime dt1 = System.DateTime.Now;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 100; i++)
                {
                    // Each of the 100 iterations calls Get again instead of reusing _cachedData,
                    // so the total measures 100 lookups, and sb only consumes the values.
                    sb = sb.Append(cache.Get("Key").ToString());
                }
                DateTime dt2 = System.DateTime.Now;

                Response.Write(String.Format("Reading from cache took <b>{0}</b> milliseconds in total", (dt2 - dt1).TotalMilliseconds));
                Response.Write("<br/><br/>");
            }
        }
        protected void LoadFromAspnetCache()
        {
            // This is the page's ASP.NET Cache, shared by the whole application, not the
            // SimpleCache field.
            if (Cache["Key"] == null)
            {
                string dependencyFilePath = Server.MapPath("Test.txt");
                Object obj = GetObjectFromFile(dependencyFilePath);

                // The indexer stores the text with no expiration or dependency, so unlike the
                // SimpleCache entry it is not refreshed when Test.txt changes.
                Cache["Key"] = obj;
            }
            else
            {
                DateTime dt1 = System.DateTime.Now;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 100; i++)
                {
                    sb = sb.Append(Cache["Key"].ToString());
                }
                DateTime dt2 = System.DateTime.Now;

                Response.Write(String.Format("Reading from Asp.net cache took <b>{0}</b> milliseconds in total", (dt2 - dt1).TotalMilliseconds));
                Response.Write("<br/><br/>");
            }
        }
        protected void LoadFromDB()
        {
            DateTime dt1 = System.DateTime.Now;
            StringBuilder sb1 = new StringBuilder();

            string sqlconString = System.Configuration.ConfigurationManager.ConnectionStrings["QuestionAnswer"].ConnectionString;
         
            for (int i = 0; i < 100; i++)
            {
                // A fresh connection is opened and closed in every iteration, so the total
                // includes connection setup, unlike ReadFromDB.LoadFromDB, which reuses one
                // connection.
                SqlConnection conn = new SqlConnection(sqlconString);
                conn.Open();
                SqlCommand comm = new SqlCommand("select data from test where id=1", conn);
                SqlDataReader dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    string content = dr["data"].ToString();
                    sb1 = sb1.Append(content);
                }
                dr.Close();
                conn.Close();
            }
            
            DateTime dt2 = System.DateTime.Now;

            Response.Write(String.Format("Reading from database took <b>{0}</b> milliseconds in total", (dt2 - dt1).TotalMilliseconds));
            Response.Write("<br/><br/>");

        }
        /// <summary>
        /// This function is invoked when the items removed from Distributed Cache library 
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        /// <param name="reason"></param>
        protected void onRemoveCallback(string Key, Object Value, CacheItemRemovedReason reason)
        {
            // Reload only when the dependency changed and the key is not already present, so a
            // second Add is not made for a key that has been re-added.
            if (reason == System.Web.Caching.CacheItemRemovedReason.DependencyChanged && !cache.Exists(Key))
            {
                string dependencyFilePath = Server.MapPath("Test.txt");
                Object obj = GetObjectFromFile(dependencyFilePath);
                // Reloaded entries slide for the same 5:10 as on first load.
                cache.Add(Key, obj, dependencyFilePath, Cache.NoAbsoluteExpiration, new TimeSpan(0, 5, 10), CacheItemPriority.Normal, new CacheItemRemovedCallback(onRemoveCallback));
            }
            
            // If the Cache item is removed because of expiration or when applications just
            // Removed the items remove from the distributed library
            if ((reason == CacheItemRemovedReason.Expired) ||
                (reason == CacheItemRemovedReason.Removed))
            {
                // Removes the corresponding Cache item from the Distributed library, if it still exists
                if (cache.Exists(Key))
                {
                    cache.Remove(Key);
                }
            }
        }
        /// <summary>
        /// Returns the whole file as a string typed as object; File.ReadAllText throws if the file
        /// is missing, and the exception passes to the caller.
        /// </summary>
        private Object GetObjectFromFile(string dependencyFilePath)
        {
            // Get the object from the database. In this example, we are reading from a file on disk.
            string fileData = File.ReadAllText(dependencyFilePath);

            return fileData;
        }
    }
}
