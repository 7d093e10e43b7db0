/*
 * Wraps the update service as an observable view model with no members.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Services.Updates;

namespace EvlaVo.ViewModels;

internal sealed class UpdateViewModel(IUpdateService updates) : ObservableObject;
