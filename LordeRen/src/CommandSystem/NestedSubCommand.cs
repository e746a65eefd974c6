/*
 * Nested command base that also acts as a subcommand, naming its parent by the type argument T.
 */
using System;

namespace LordeRen.CommandSystem;

public abstract class NestedSubCommand<T> : NestedCommand, ISubCommand
    where T : NestedCommand
{
    protected NestedSubCommand(string args, ShellType shell) : base(args, shell) { }

    Type ISubCommand.ParentCommand => typeof(T);
    // Must specify colorcode as CA1033(official docs) occurs
    protected ISubCommand AsISubCommand => this;
    /// <summary>
    /// Built from the parent's full name, a space, then Name.
    /// </summary>
    public override string FullName => AsISubCommand.ParentFullName + " " + Name;
}
