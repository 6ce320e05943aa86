/*
 * Two value holders that record whether a value has been loaded: one is set explicitly, the other
 * is filled once from a loader. Both are structs, so each copy keeps its own loaded flag and must
 * be used through the same variable or field.
 */
using System;

namespace Lacuna.RestPki.Tool.Pki {

    internal struct LazyLoadedValue<T> {

        bool isLoaded;
        T value;

        public bool IsLoaded => this.isLoaded;

        public T Value {
            get {
                if (!this.isLoaded) {
                    throw new Exception("Value not yet loaded");
                }
                return this.value;
            }
            set {
                this.value = value;
                this.isLoaded = true;
            }
        }
    }

    internal struct LazyLoadedValue {

        bool isLoaded;
        object value;

        public T GetValue<T>(Func<T> loader, bool throwExceptions = false) {

            if (!this.isLoaded) {
                try {
                    this.value = loader();
                } catch {
                    // A failed load caches default(T) and is not retried. When rethrowing, the
                    // flag stays unset so the next call tries again.
                    if (!throwExceptions) {
                        this.value = default(T);
                    } else {
                        throw;
                    }
                }
                this.isLoaded = true;
            }
            return (T)this.value;
        }
    }
}
