// Stand-in for the content-transfer daemon wdkextnnative.jar (an outside program): it reads framed
// requests (4-byte little-endian length, then UTF-8 JSON) from its standard input until it ends, and
// answers each with one framed answer: eventID is the request's event_name, data the request itself.
// It transfers no files.
import java.io.DataInputStream;
import java.io.EOFException;
import java.io.OutputStream;
import java.nio.ByteBuffer;
import java.nio.ByteOrder;
import java.nio.charset.StandardCharsets;

public class Daemon {
    public static void main(String[] args) throws Exception {
        DataInputStream in = new DataInputStream(System.in);
        OutputStream out = System.out;
        byte[] length = new byte[4];
        while (true) {
            try {
                in.readFully(length);
            } catch (EOFException e) {
                return;
            }
            byte[] request = new byte[ByteBuffer.wrap(length).order(ByteOrder.LITTLE_ENDIAN).getInt()];
            in.readFully(request);
            String json = new String(request, StandardCharsets.UTF_8);
            String answer = "{\"eventID\":" + eventName(json) + ",\"data\":" + json + "}";
            byte[] payload = answer.getBytes(StandardCharsets.UTF_8);
            out.write(ByteBuffer.allocate(4).order(ByteOrder.LITTLE_ENDIAN).putInt(payload.length).array());
            out.write(payload);
            out.flush();
        }
    }

    // The JSON string that follows "event_name": in the request, as it stands there.
    static String eventName(String json) {
        int start = json.indexOf("\"event_name\":\"") + 13;
        int i = start + 1;
        while (json.charAt(i) != '"') {
            i += json.charAt(i) == '\\' ? 2 : 1;
        }
        return json.substring(start, i + 1);
    }
}
