using ValnoVo;
using ValnoVo.Application.Api;
using Xunit;

namespace Security.Tests;

public class AuthFlowTests : TestBase
{
    [Fact]
    public void RegisterConfirmLogin_EndToEnd()
    {
        var reg = Auth.RegistrationSend(new RegistParameter { email = "anna@example.com", password = "secret12", lastName = "Петрова", firstName = "Анна" });
        Assert.Equal("200", reg.code);
        string code = MailedCode("anna@example.com");
        Assert.Equal(code, Sql("SELECT value FROM lib_902_varchar WHERE field = 'verificationKey'"));

        Assert.Equal("200", Auth.ConfirmEmail(new ConfirmParameter { email = "anna@example.com", code = code }).code);
        var key = Auth.Authorization(new AuthParameter { email = "anna@example.com", password = "secret12" }, Phone);

        Assert.Equal("Авторизация выполнена успешно", key.alert.message);
        Assert.Equal("200", AuthChecksControllers.AuthCheck(key.authkey).code);
        Assert.Equal(key.authkey, Sql("SELECT code FROM lib_146"));
    }
}
