/*
 * On each page load, times 100 reads of a cached value and then 100 database queries, writing each
 * total in milliseconds to the response. The cached value is the text of Test.txt, stored under
 * "Key" with that file's path as dependency, a sliding window and a removal callback. When Get
 * returns null, the cache is only filled and no cache timing is written, so that timing appears
 * from a later request on. The callback reloads the file after a dependency change and removes the
 * key after expiry or removal.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using MyCacheAPI;
using System.Data.SqlClient;
using System.Text;
namespace DistributedCache
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Created with each page instance; LoadFromCache and onRemoveCallback both work through
        /// this one field.
        /// </summary>
        MyCache cache=new MyCache();
        
        protected void Page_Load(object sender, EventArgs e)
        {
            //load from cache 
            LoadFromCache();
            //load from answer db 
            LoadFromDB();
           
        }
        protected void LoadFromCache()
        {
            // The "as string" cast gives null for a missing item and also for a non-string value;
            // either case takes the refill branch.
            string key = cache.Get("Key") as string;
             if(key==null)
             {
                //set dependecy to file path 
                 string dependencyPath = Server.MapPath("Test.txt");
                 //get the data resource 
                 object data = this.GetObjectFromFile(dependencyPath);
                 // The sliding window new TimeSpan(0,5,10) is 0 hours, 5 minutes and 10 seconds,
                 // which is 310 seconds.
                 cache.Add("Key",data,dependencyPath,Cache.NoAbsoluteExpiration,
                     new TimeSpan(0,5,10),System.Web.Caching.CacheItemPriority.Normal,
                     new CacheItemRemovedCallback(onRemoveCallback));                
             }
             else
             {
                 DateTime startTime = DateTime.Now;
                 //read 100 times from cache
                 StringBuilder sb = new StringBuilder();
                 // All 100 reads use the same key, so the reported total covers 100 Get calls plus
                 // string appends.
                 for(int n=0;n<100;n++)
                 {
                     sb=sb.Append(cache.Get("Key").ToString());           
                 }
                 DateTime endTime = DateTime.Now;
                 Response.Write(
                     string.Format("Reading from cache took <b>{0}</b> milliseconds in total"
                     ,(endTime-startTime).TotalMilliseconds));
                 Response.Write("<br/><br/>");
             }
        }
        protected void LoadFromDB()
        {
            DateTime startTime = DateTime.Now;
            StringBuilder sb = new StringBuilder();
            string dbConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["QuestionAnswer"].ConnectionString;
            // Each pass opens and closes its own connection, so the timed total includes that cost
            // 100 times.
            for (int n = 0; n < 100; n++)
            {
                SqlConnection cn = new SqlConnection(dbConnectionString);
                cn.Open();
                SqlCommand cmd = new SqlCommand("select data from test where id=1",cn);                
                SqlDataReader dr=cmd.ExecuteReader();
                // Every row with id 1 is appended, so several matching rows lengthen each pass.
                while (dr.Read())
                {
                    string content = dr["data"].ToString();
                    sb=sb.Append(content);
                }
                dr.Close();
                cn.Close();
            }
            DateTime endTime = DateTime.Now;
            Response.Write(
                 string.Format("Reading from database took <b>{0}</b> milliseconds in total"
                 ,(endTime-startTime).TotalMilliseconds));
            Response.Write("<br/><br/>");
        }
       protected void onRemoveCallback(string Key, object Value, CacheItemRemovedReason reason)
       {
           // The Exists check keeps the reload from adding a key that is already present again.
           if (reason == CacheItemRemovedReason.DependencyChanged&&(!cache.Exists(Key)) )
           {
               string dependencyPath = Server.MapPath("Test.txt");
               //get the data resource 
               object data = this.GetObjectFromFile(dependencyPath);
               // The window here is the same 5:10 as on first load.
               cache.Add(Key, data,dependencyPath, Cache.NoAbsoluteExpiration
                                           , new TimeSpan(0, 5, 10)
                                           , System.Web.Caching.CacheItemPriority.Normal
                                           , new CacheItemRemovedCallback(onRemoveCallback));            
           }
           // Other reasons, such as Underused, fall through both branches and do nothing.
           if ((reason == CacheItemRemovedReason.Expired || 
               reason == CacheItemRemovedReason.Removed)&&cache.Exists(Key))
           {
               this.cache.Remove(Key);
           
           }
       }
        private object GetObjectFromFile(string dependencyFilePath)               
        {
            // The whole file is read into one string, which becomes the cached value.
            return System.IO.File.ReadAllText(dependencyFilePath);
        }
    }
}
