/*
 * Plain command base that acts as a subcommand, reporting type argument T as its parent command.
 */
using System;

namespace LordeRen.CommandSystem;

public abstract class SubCommand<T> : Command, ISubCommand
    where T : Command
{
    protected SubCommand(string args, ShellType shell) : base(args, shell) { }

    Type ISubCommand.ParentCommand => typeof(T);
    // Must specify colorcode as CA1033(official docs) occurs
    protected ISubCommand AsISubCommand => this;
    /// <summary>
    /// For a parent full name "a" and Name "b", this gives "a b".
    /// </summary>
    public override string FullName => AsISubCommand.ParentFullName + " " + Name;
}
