using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PaymentService.Contracts;
using QRCoder;
using VCRedistFix.Models;
using VCRedistFix.Services;

namespace VCRedistFix.ViewModels;

/// <summary>
/// All is member zero, so an unset or default RuntimeRepairScope is All.
/// </summary>
public enum RuntimeRepairScope
{
    All,
    DirectX,
    VCRedist,
    DotNet
}
