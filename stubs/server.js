// A stand-in for the remote-control server, on socket.io 2.x: it listens on PORT (3000 when unset),
// answers windowLogin with connected and that socket's id, and sends each line typed on its standard
// input, an order's JSON, as order to every logged-in window, as a phone's order would come. It ends
// when its input ends.
const io = require('socket.io')(process.env.PORT || 3000);
const windows = new Set();

io.on('connection', (socket) => {
    socket.on('windowLogin', () => {
        windows.add(socket);
        socket.emit('connected', socket.id);
    });
    socket.on('disconnect', () => windows.delete(socket));
});

require('readline').createInterface({ input: process.stdin }).on('line', (line) => {
    windows.forEach((socket) => socket.emit('order', line));
}).on('close', () => process.exit());
