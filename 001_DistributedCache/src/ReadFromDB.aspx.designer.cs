namespace DistributedCache
{
    public partial class ReadFromDB
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
