// The page's side of the bridge: what native code calls in the page, and cordova.exec, which
// reaches a native module through window.external.CordovaExec(callbackId, service, action, args).
var cordova = (function () {
    var callbacks = {};
    var nextId = 0;

    function Channel() {
        this.handlers = [];
        this.fired = false;
    }
    Channel.prototype.subscribe = function (handler) {
        if (this.fired) {
            handler();
        } else {
            this.handlers.push(handler);
        }
    };
    Channel.prototype.fire = function () {
        var handlers = this.handlers;
        this.fired = true;
        this.handlers = [];
        for (var i = 0; i < handlers.length; i++) {
            handlers[i]();
        }
    };

    var channel = {
        onNativeReady: new Channel(),
        onCordovaReady: new Channel(),
        onCordovaConnectionReady: new Channel(),
        onDeviceReady: new Channel()
    };

    // Native code passes binary results as base64; the page gets them as an ArrayBuffer.
    var base64 = {
        toArrayBuffer: function (text) {
            var chars = atob(text);
            var bytes = new Uint8Array(chars.length);
            for (var i = 0; i < chars.length; i++) {
                bytes[i] = chars.charCodeAt(i);
            }
            return bytes.buffer;
        }
    };

    var modules = { 'cordova/channel': channel, 'cordova/base64': base64 };

    var self = {
        require: function (name) {
            return modules[name];
        },
        exec: function (success, fail, service, action, args) {
            var callbackId = service + nextId++;
            callbacks[callbackId] = { success: success, fail: fail };
            window.external.CordovaExec(callbackId, service, action, JSON.stringify(args || []));
        },
        callbackFromNative: function (callbackId, isSuccess, status, args, keepCallback) {
            var callback = callbacks[callbackId];
            if (!callback) {
                return;
            }
            var handler = String(isSuccess) === 'true' ? callback.success : callback.fail;
            if (handler) {
                handler.apply(null, args);
            }
            if (!keepCallback) {
                delete callbacks[callbackId];
            }
        },
        callbackError: function (callbackId, result) {
            self.callbackFromNative(callbackId, false, result.status, [result.message],
                String(result.keepCallback) === 'true');
        },
        fireDocumentEvent: function (type, data) {
            var event = document.createEvent('Events');
            event.initEvent(type, false, false);
            event.data = data;
            document.dispatchEvent(event);
        }
    };

    channel.onDeviceReady.subscribe(function () {
        self.fireDocumentEvent('deviceready');
    });
    return self;
})();
