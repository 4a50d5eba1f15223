/*
 * Wraps a value with a one-byte salted checksum so that a change to the stored field can be
 * noticed when it is read. Each write draws a new random salt and stores the XOR of that salt with
 * the ASCII bytes of the value's text. Each read recomputes the checksum while progression is
 * loaded with a non-negative watermark. On a mismatch it scrambles player data, makes the
 * watermark negative and schedules ReportHack, which saves an encoded description to disk.
 * Comparisons and the conversion to T go through the same checked read.
 */
using System;
using System.Security;

public class SecureValue<T>
{
    static protected System.Random _rnd = new System.Random();
    /// <summary>
    /// Static fields are shared by all instances of one closed generic type, so ComputeHash locks
    /// this scratch buffer.
    /// </summary>
    static protected byte[] _buffer = new byte[256];

    protected T    _value;

    byte    _hash;
    byte    _salt;

    public SecureValue()
    {
         Value = default(T);
    }

    public SecureValue(T initialValue)
    {
        Value = initialValue;
    }

    protected int ConvertValueToBytes(T val)
    {
        // Text longer than the 256-byte buffer makes GetBytes throw. A null value is hashed as the
        // text null.
        string    str = (val != null) ? val.ToString() : "null";
        return System.Text.Encoding.ASCII.GetBytes(str, 0, str.Length, _buffer, 0);
    }

    byte ComputeHash(T val, byte salt)
    {
        lock(_buffer)
        {
            // Example: the value 5 gives the single byte 53, and with salt 10 the result is 10 XOR
            // 53 = 63.
            byte    result = salt;
            int    count = ConvertValueToBytes(val);
            for (int i = 0; i < count; i++)
            {
                result ^= _buffer[i];
            }
            return result;
        }
    }

    public T Value
    {
        get
        {
            lock(this)
            {
                byte hash = ComputeHash(_value, _salt);
                // After a mismatch has made the watermark negative, later reads skip the check for
                // as long as it stays below zero.
                if(ProgressionManager.Instance.IsLoaded
                && ProgressionManager.Instance.PlayerProgression.Watermark >= 0)
                {
                    if(_hash != hash
                    || HeapManager.SimulateHack)
                    {
                        ProgressionManager.Instance.PlayerData.VRef = UnityEngine.Random.Range(100,1000000);
                        // Unity's integer Random.Range excludes its upper bound, so the watermark
                        // lands between -1000000 and -667.
                        ProgressionManager.Instance.PlayerProgression.Watermark = UnityEngine.Random.Range(-1000000,-666);
                        CallbackInvoker.Instance.InvokeCallback(ReportHack, this);
                    }
                }
                return _value;
            }
        }
        set
        {
            lock(this)
            {
                // A new salt, the hash and the value are all set under the instance lock, which
                // the getter also takes, so a read cannot mix the hash of one write with the value
                // of another.
                _salt = (byte)_rnd.Next(256);
                _hash = ComputeHash(value, _salt);
                _value = value;
            }
        }
    }

    void ReportHack(object obj)
    {
        string val = "None";
        try
        {
            val = _value.ToString();
        }
        catch (Exception e)
        {
        }

        string result = HeapManager.FindInHeap(this) + " val:" + val + " hash:" + _hash + " salt:" + _salt;
        // The report is Base64 of UTF-8 text. It is stored in DeviceModel and then saved to disk.
        string modelString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(result));
        ProgressionManager.Instance.PlayerProgression.DeviceModel = modelString;
        ProgressionManager.Instance.SaveProgressionToDisk(true);
    }

    public override string ToString()
    {
        return _value.ToString();
    }

    // Cast operators

    public static implicit operator SecureValue<T>(T value)
    {
        return new SecureValue<T>(value);
    }
    public static implicit operator T(SecureValue<T> secureVal)
    {
        return secureVal.Value;
    }

    // Comparison operators

    public static bool operator ==(SecureValue<T> a, SecureValue<T> b) 
    {
        // Equality compares ToString text, so distinct values with the same text are equal. Each
        // side is read through Value, which runs the tamper check.
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
        string valA = (a.Value != null) ? a.Value.ToString() : "null";
        string valB = (b.Value != null) ? b.Value.ToString() : "null";
        return valA == valB;
    }
    public static bool operator ==(T a, SecureValue<T> b) 
    {
        string valA = a.ToString();
        string valB = (b.Value != null) ? b.Value.ToString() : "null";
        return valA == valB;
    }
    public static bool operator ==(SecureValue<T> a, T b) 
    {
        string valA = (a.Value != null) ? a.Value.ToString() : "null";
        string valB = b.ToString();
        return valA == valB;
    }
    public static bool operator !=(SecureValue<T> a, SecureValue<T> b) 
    {
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return !ReferenceEquals(a, b);
        string valA = (a.Value != null) ? a.Value.ToString() : "null";
        string valB = (b.Value != null) ? b.Value.ToString() : "null";
        return valA != valB;
    }
    public static bool operator !=(T a, SecureValue<T> b) 
    {
        string valA = a.ToString();
        string valB = (b.Value != null) ? b.Value.ToString() : "null";
        return valA != valB;
    }
    public static bool operator !=(SecureValue<T> a, T b) 
    {
        string valA = (a.Value != null) ? a.Value.ToString() : "null";
        string valB = b.ToString();
        return valA != valB;
    }
}

public class SecureValueException : Exception
{
    public SecureValueException()
    {
    }
}
