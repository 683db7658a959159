/*
 * Checks ErrorCodeToString on two codes. With no flags, it turns underscores into spaces and keeps
 * the ERROR or WARNING tag. The first flag drops the tag. The second flag title-cases the words
 * and, when the tag is kept, puts a colon after it.
 */
using CommunicationsFrameWork;
using Xunit;

public class ErrorCodeTests
{
    [Fact]
    public void ErrorCodeToStringKeepsOrDropsTheTagAndTitleCases()
    {
        var code = ErrorType.ERROR_CONTROLLER_ERROR_MESSAGE;
        Assert.Equal("ERROR CONTROLLER ERROR MESSAGE", CommunicationsFramework.ErrorCodeToString(code));
        Assert.Equal("ERROR: Controller Error Message", CommunicationsFramework.ErrorCodeToString(code, false, true));
        Assert.Equal("Controller Error Message", CommunicationsFramework.ErrorCodeToString(code, true, true));
        Assert.Equal("CONTROLLER ERROR MESSAGE", CommunicationsFramework.ErrorCodeToString(code, true, false));
        Assert.Equal("WARNING: Com Port Already Open", CommunicationsFramework.ErrorCodeToString(ErrorType.WARNING_COM_PORT_ALREADY_OPEN, false, true));
    }
}
