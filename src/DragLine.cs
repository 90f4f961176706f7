/*
 * Holds the start and end points of a drag and reports their coordinates, plus the left and right
 * end points chosen by comparing X.
 */
using System.Windows;

namespace SikiRaku
{
    public class DragLine
    {
        /// <summary>
        /// Point is a struct, so SP and EP store copies of the points they are given.
        /// </summary>
        private Point _SP;
        private Point _EP;

        #region "プロパティ"
        public DragLine()
        {
        }

        public Point SP
        {
            get
            {
                return _SP;
            }
            set
            {
                _SP = value;
            }
        }

        public Point EP
        {
            get
            {
                return _EP;
            }
            set
            {
                _EP = value;
            }
        }

        public double SPx
        {
            get
            {
                return _SP.X;
            }
        }

        public double SPy
        {
            get
            {
                return _SP.Y;
            }
        }

        public double EPx
        {
            get
            {
                return _EP.X;
            }
        }

        public double EPy
        {
            get
            {
                return _EP.Y;
            }
        }

        /// <summary>
        /// Rx and Ry both come from whichever point has the larger X, so Ry is that point's Y and
        /// not the larger Y. With SP (10,5) and EP (3,40), Rx is 10, Ry is 5, Lx is 3 and Ly is 40.
        /// </summary>
        public double Rx
        {
            get
            {
                // When the X values are equal the comparison is false, so the right end is SP and
                // the left end is EP.
                if (_SP.X < _EP.X)
                {
                    return _EP.X;
                }
                else
                {
                    return _SP.X;
                }
            }
        }

        public double Ry
        {
            get
            {
                if (_SP.X < _EP.X)
                {
                    return _EP.Y;
                }
                else
                {
                    return _SP.Y;
                }
            }
        }

        public double Lx
        {
            get
            {
                if (_SP.X < _EP.X)
                {
                    return _SP.X;
                }
                else
                {
                    return _EP.X;
                }
            }
        }

        public double Ly
        {
            get
            {
                if (_SP.X < _EP.X)
                {
                    return _SP.Y;
                }
                else
                {
                    return _EP.Y;
                }
            }
        }
        #endregion
    }
}
