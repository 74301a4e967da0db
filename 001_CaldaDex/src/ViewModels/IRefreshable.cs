/*
 * Declares one awaitable RefreshAsync operation for types to implement.
 */
using System.Threading.Tasks;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Models;
using AvaloniaEdit.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.ViewModels;

public interface IRefreshable
{
    Task RefreshAsync();
}
