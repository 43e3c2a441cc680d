/*
 * Builds the application's host from a design-mode flag and command-line arguments.
 */
using Microsoft.Extensions.Hosting;

namespace Pelsara.App.Framework;

public interface IBootstrapper
{
    IHost Bootstrap(bool designMode, string[] args);
}
