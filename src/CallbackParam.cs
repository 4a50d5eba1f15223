/*
 * Pairs an arbitrary callback argument with a Task in public fields.
 */
using System.Threading.Tasks;

public class CallbackParam {
    public object param;
    public Task task;
    public CallbackParam(object p, Task t) {
        param = p;
        task = t;
    }
}
