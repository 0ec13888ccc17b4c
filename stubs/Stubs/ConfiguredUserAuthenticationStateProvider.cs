// 替身(stand-in):代替宿主的登录服务。登录的用户取自配置节 "DorrinorStubs:User"(Name、RoleName)。
// Stand-in for the host's sign-in: the signed-in user comes from configuration section "DorrinorStubs:User".
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;

namespace Dorrinor.Stubs;

/// <summary>
/// Signs in the user named in "DorrinorStubs:User:Name", with claims <see cref="ClaimTypes.Name"/> and "roleName"
/// ("DorrinorStubs:User:RoleName"; "系统管理员" shows the debug panels). Anonymous when Name is empty.
/// </summary>
public class ConfiguredUserAuthenticationStateProvider : AuthenticationStateProvider
{
    public const string SectionName = "DorrinorStubs:User";
    public const string RoleClaimType = "roleName";

    private readonly IConfiguration _configuration;

    public ConfiguredUserAuthenticationStateProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var section = _configuration.GetSection(SectionName);
        var name = section["Name"];
        if (string.IsNullOrWhiteSpace(name))
            return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));

        var claims = new List<Claim> { new(ClaimTypes.Name, name) };
        var roleName = section["RoleName"];
        if (!string.IsNullOrWhiteSpace(roleName))
            claims.Add(new Claim(RoleClaimType, roleName));

        var identity = new ClaimsIdentity(claims, authenticationType: "DorrinorStubs", ClaimTypes.Name, RoleClaimType);
        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(identity)));
    }
}
