/*
 * Serves a fixed HTML page reading ProxyServer from the index action, with no other logic.
 */
using System.Web.Mvc;

namespace StorageCenter.Api.Proxy.Server.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return Content("<html><body>ProxyServer</body></html>", "text/html");
        }
    }
}
