/*
 * Checks, for every value of the category enum, that a file name and a signature id each match
 * exactly their own category and All.
 */
using System;
using WinRecovery.Core;
using Xunit;

namespace WinRecovery.Tests.Engine
{
    public sealed class FileCategoryHelperTests
    {
        /// <summary>Each name carries the extension the app gives to the signature Id beside it.</summary>
        [Theory]
        [InlineData(FileCategory.Images, "photo.JPG", 1)]
        [InlineData(FileCategory.Images, "icon.ico", 29)]
        [InlineData(FileCategory.Documents, "mail.pst", 19)]
        [InlineData(FileCategory.Videos, "clip.mkv", 16)]
        [InlineData(FileCategory.Archives, "backup.7z", 12)]
        [InlineData(FileCategory.Other, "song.mp3", 24)]
        [InlineData(FileCategory.Other, "README", 0)]
        public void NameAndSignatureId_MatchTheirCategoryAndAllOnly(FileCategory category, string name, ushort sigId)
        {
            foreach (FileCategory other in Enum.GetValues<FileCategory>())
            {
                // For example, song.mp3 with id 24 must give true only for Other and All, and
                // false for every other category, by name and by id alike.
                bool expected = other == category || other == FileCategory.All;
                Assert.Equal(expected, FileCategoryHelper.MatchesCategory(name, other));
                Assert.Equal(expected, FileCategoryHelper.MatchesSigId(sigId, other));
            }
        }
    }
}
