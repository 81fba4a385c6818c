/*
 * Example host that registers MVC and managed pages, then runs managed-page middleware before
 * static files and routing.
 */
using IxlaVo.AspNetCore.Builder;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddManagedPages();

var app = builder.Build();
app.UseManagedPages();
app.UseStaticFiles();
app.MapDefaultControllerRoute();
app.Run();

public partial class Program { }
