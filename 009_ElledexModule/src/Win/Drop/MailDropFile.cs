namespace Elledex.Module.Win.Drop;
/// <summary>One dropped file plus whether it is a temp copy the receiver may delete; originals are never deleted.</summary>
/// <param name="Path">The dropped file's path - a temp copy when <see cref="IsTempCopy"/>, the user's original otherwise.</param>
/// <param name="IsTempCopy">A temp copy the receiver may delete once it has been processed; <c>false</c> for originals.</param>
public sealed record MailDropFile(string Path, bool IsTempCopy);
