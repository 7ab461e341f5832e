/*
 * Serves a fixed HTML page naming the connector for a GET on the Home controller's Index action.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace SharePointConnector.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return Content("<html><body>SharePointConnector</body></html>", "text/html");
        }
    }
}
