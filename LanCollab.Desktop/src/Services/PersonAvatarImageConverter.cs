/*
 * WPF value converter that turns a bound PersonItem into AvatarService's built-in or cached image.
 * It returns null for any other value or when no local file exists yet, and converting back throws
 * NotSupportedException.
 */
using LanCollab.Desktop.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanCollab.Desktop.Services
{
    /// <summary>把人员头像文件名转换为可显示的图像源（用于自定义头像贴纸）。</summary>
    public sealed class PersonAvatarImageConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reads only the local image and never starts a download; filling the cache is left to
            // AvatarService's prefetch or download calls.
            if (value is not PersonItem p) return null;
            return AvatarService.Instance.GetLocalImage(p);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
