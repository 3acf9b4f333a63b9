// Stand-in for IIS Windows authentication: signs each request in as the account that runs the server.
using System.Security.Principal;
using System.Web;
using Microsoft.Web.Infrastructure.DynamicModuleHelper;

[assembly: PreApplicationStartMethod(typeof(WindowsAuthentication), "Start")]

public class WindowsAuthentication : IHttpModule
{
	public static void Start()
	{
		DynamicModuleUtility.RegisterModule(typeof(WindowsAuthentication));
	}

	public void Init(HttpApplication app)
	{
		app.AuthenticateRequest += (sender, e) => app.Context.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
	}

	public void Dispose()
	{
	}
}
