/*
 * Stands in for the editor in quick-fix tests by holding the text as a list of lines. It applies
 * one-line replacements and line deletions in place and records the last cursor position. Every
 * other editing call throws NotSupportedException, so a fix that needs one fails its test, and
 * tests check only Lines and Cursor.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Tests
{
    // The editor's side of quick fixes, over a list of lines; only what the fixes call is kept.
    internal class TextDocument : ITextDocumentController
    {
        public TextDocument(params string[] lines)
        {
            Lines = new List<string>(lines);
        }

        public IList<string> Lines { get; }
        public (int Line, int Column) Cursor { get; private set; }

        public void ReplaceText(int x1, int x2, int line, string text)
        {
            // Columns x1 to x2 form a half-open range on one line. For example, "b : 2 ; note"
            // with x1 = 4, x2 = 6 and text "20" gives "b : 20; note".
            Lines[line] = Lines[line].Substring(0, x1) + text + Lines[line].Substring(x2);
        }

        /// <summary>
        /// Removing a line shifts the later lines up, so indices taken from an earlier parse then
        /// point one line too far.
        /// </summary>
        public void DeleteLine(int line) => Lines.RemoveAt(line);
        public void SetCursorTo(int line, int column) => Cursor = (line, column);

        public void ReplaceText(int x1, int y1, int x2, int y2, string text) => throw new NotSupportedException();
        public void InsertTextAt(int x, int y, string text) => throw new NotSupportedException();
        public void InsertText(string text) => throw new NotSupportedException();
        public void BringPositionToView(int line, int offset = 0) => throw new NotSupportedException();
        public void InsertLineAfter(int x, string p) => throw new NotSupportedException();
        public void InsertTextToTheEnd(MetaTextLine line, string text) => throw new NotSupportedException();
        public void ReplaceText(string oldValue, string newValue) => throw new NotSupportedException();
        public void RemoveLines(int lFrom, int lTo) => throw new NotSupportedException();
    }
}
