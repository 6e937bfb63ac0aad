using System.Collections.Generic;

namespace BelsaLor;

/// <summary>
/// The wording of a provider's sign-in form.
/// </summary>
public sealed record SignInText(
    string Title,
    string Intro,
    string UsernameLabel,
    string PasswordLabel,
    string LinkLabel,
    string UsernameHint,
    string StepsHeading,
    IReadOnlyList<string> Steps,
    string CheckHint);
