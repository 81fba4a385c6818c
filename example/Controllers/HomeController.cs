/*
 * Serves the home view, with the ManagedPage filter applied to every action of this controller.
 */
using IxlaVo.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers;

[TypeFilter(typeof(ManagedPage))]
public class HomeController : Controller
{
    public IActionResult Index() => View();
}
