// Stand-in for the Java half of Unity's AndroidJavaClass.CallStatic (stubs/UnityEngine.cs starts it in a JVM):
//   java AndroidJavaBridge <class> <method> <argument>...
// calls the static method of that name, each interface parameter's argument being an AndroidJavaProxy's interface
// name, handed in as a Proxy whose calls are written to stdout as "<argument index>\t<method>\t<arguments>...";
// then writes "return", or "throw\t<exception>".
import java.lang.reflect.InvocationTargetException;
import java.lang.reflect.Method;
import java.lang.reflect.Proxy;

public class AndroidJavaBridge {
    public static void main(String[] args) {
        try {
            Method method = null;
            for (Method m : Class.forName(args[0]).getMethods())
                if (m.getName().equals(args[1]) && m.getParameterCount() == args.length - 2)
                    method = m;
            Class<?>[] types = method.getParameterTypes();
            Object[] values = new Object[types.length];
            for (int i = 0; i < types.length; i++)
                values[i] = types[i].isInterface() ? proxy(i, Class.forName(args[i + 2])) : args[i + 2];
            method.invoke(null, values);
            System.out.println("return");
        } catch (InvocationTargetException e) {
            System.out.println("throw\t" + e.getCause());
        } catch (Exception e) {
            System.out.println("throw\t" + e);
        }
    }

    private static Object proxy(int index, Class<?> type) {
        return Proxy.newProxyInstance(type.getClassLoader(), new Class<?>[] { type }, (proxy, method, args) -> {
            StringBuilder line = new StringBuilder().append(index).append('\t').append(method.getName());
            for (Object arg : args == null ? new Object[0] : args)
                line.append('\t').append(arg);
            System.out.println(line);
            return null;
        });
    }
}
