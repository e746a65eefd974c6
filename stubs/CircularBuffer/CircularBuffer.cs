// Stand-in for the CircularBuffer NuGet package, which no package registry here serves. It holds
// only the members the LordeRen client uses (the shell's command history).

namespace CircularBuffer
{
    /// <summary>
    /// A fixed-capacity buffer; pushing onto a full buffer drops the element at the other end.
    /// Index 0 is the front.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] _buffer;
        // Position of the front element in _buffer.
        private int _start = 0;
        private int _size = 0;

        public CircularBuffer(int capacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentException("Circular buffer cannot have negative or zero capacity.", nameof(capacity));
            }

            _buffer = new T[capacity];
        }

        public int Size => _size;

        public T this[int index]
        {
            get => _buffer[InternalIndex(index)];
            set => _buffer[InternalIndex(index)] = value;
        }

        /// <summary>
        /// Adds an element at the front; when full, the back element is overwritten.
        /// </summary>
        public void PushFront(T item)
        {
            _start = (_start + _buffer.Length - 1) % _buffer.Length;
            _buffer[_start] = item;

            if (_size < _buffer.Length)
            {
                _size++;
            }
        }

        private int InternalIndex(int index)
        {
            if (index < 0 || index >= _size)
            {
                throw new IndexOutOfRangeException($"Cannot access index {index}. Buffer size is {_size}.");
            }

            return (_start + index) % _buffer.Length;
        }
    }
}
