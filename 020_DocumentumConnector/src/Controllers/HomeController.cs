using System.Web.Mvc;

namespace DocumentumConnector.Controllers
{
    /// <summary>
    /// Root MVC controller.
    /// 
    /// This is mostly used for testing.
    /// </summary>
    public class HomeController : Controller
    {
        /// <summary>
        /// Index page for the web application
        /// </summary>
        /// <returns>Basic html.</returns>
        public ActionResult Index()
        {
            // Fixed page with no data access, useful as a liveness check.
            return Content("<html><body>DocumentumConnector</body></html>", "text/html");
        }
    }
}
