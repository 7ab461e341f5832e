/*
 * Serves the site root as a fixed HTML page naming the connector, with no dynamic content.
 */
using System.Web.Mvc;

namespace NetworkShareConnector.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return Content("<html><body>CifsConnector</body></html>", "text/html");
        }
    }
}
