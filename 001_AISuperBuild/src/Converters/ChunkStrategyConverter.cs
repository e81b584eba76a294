/*
 * Maps a bool flag to one of two display labels and back: true gives the semantic-splitter label,
 * while false or any non-bool gives the chunk-size label.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AISuperBuild.Converters
{
    public class ChunkStrategyConverter : IValueConverter
    {
        private const string SemanticSplitter = "Use Semantic Splitter";
        private const string SetChunkSize = "Set Chunk Size";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool semanticSplitterEnabled)
            {
                return semanticSplitterEnabled ? SemanticSplitter : SetChunkSize;
            }
            return SetChunkSize; // Default
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only an exact, case-sensitive match of the semantic-splitter label yields true; any
            // other string, or null, yields false.
            return value is string strategy && strategy == SemanticSplitter;
        }
    }
}
