/*
 * Supplies an IToken that stands for no token. Every offset and id is zero, every position and
 * range is the default value, and the key is null. Contains is false for any input.
 * RapidCodeContext keeps one shared instance and hands it out as PrevToken or PrevPrevToken when
 * reading backwards finds nothing, so callers can read Id or EndOffset without a null check.
 */
namespace RobotStudio.UI.Rapid
{
    using ActiproSoftware.Text;
    using ActiproSoftware.Text.Lexing;

    public class NullToken : IToken
    {
        public bool Contains(TextPosition position)
        {
            return false;
        }

        public bool Contains(int offset)
        {
            return false;
        }

        public int EndOffset
        {
            get
            {
                return 0;
            }
        }

        public TextPosition EndPosition
        {
            get
            {
                return default(TextPosition);
            }
        }

        public int Id
        {
            get
            {
                return 0;
            }
        }

        public string Key
        {
            get
            {
                return null;
            }
        }

        public int Length
        {
            get
            {
                return 0;
            }
            // Writes are dropped, so the one shared instance keeps its zero length whoever holds
            // it.
            set
            {
            }
        }

        public int LexicalStateId
        {
            get
            {
                return 0;
            }
        }

        public TextPositionRange PositionRange
        {
            get
            {
                return default(TextPositionRange);
            }
        }

        public int StartOffset
        {
            get
            {
                return 0;
            }
            // Writes are dropped here as well, so the start offset reads as zero after any
            // assignment.
            set
            {
            }
        }

        public TextPosition StartPosition
        {
            get
            {
                return default(TextPosition);
            }
        }

        public TextRange TextRange
        {
            get
            {
                return default(TextRange);
            }
        }
    }
}
