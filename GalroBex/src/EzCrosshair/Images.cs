/*
 * Looks up a crosshair image by name and hands it back as base64 text, so the pictures travel
 * inside the code rather than as separate files. The whole job is one static method with no state,
 * and its result still has to be decoded from base64 before it can be used as image bytes.
 */
using UnityEngine;

namespace EzCrosshair
{
    /* base64 png data, one per crosshair */
    internal static class Images
    {
        /// <summary>
        /// Returns the encoded image for a name, or null when no crosshair has that name. Matching
        /// is exact and case-sensitive: "Dot", or "plus " with a trailing space, falls through to
        /// null. Names with spaces, such as "chunky plus", must be passed with the space.
        /// </summary>
        public static string Get(string name)
        {
            // A switch on a string compares the whole value ordinally, so each case label is one
            // accepted name, and C# rejects two labels with the same text.
            switch (name)
            {
                // Each case returns at once, so entries never fall through into one another.
                // Adding a crosshair takes one more case with its name and its encoded image.
                case "brackets": return "iVBORw0KGgoAAAANSUhEUgAAACAAAAAWCAYAAAChWZ5EAAABsUlEQVR4XuWWoU8DMRTGP2BiEoEgFwRJJxA4JBZxAhLEBH5BkC1hgj8DcSRbINk/gJiABHECJBKHOLEmiOUygUBObAl5l/dKO7al26rgS5o0u/b3vX1t7wr8d61NBqBzvQWgCuBBRWoQIiCd620ApwC6KlKfNnN9isEtULROCHMWsYTryClA5zrmf096DViAsKrsYTSZwCU/+QBwHbAAYhGTJB6FTAE61zsAKAFSW0VqFKoAZrWZF7OXWwCAI8vwfpZ5uVTemNdmzQMcpvGyl+CAJ/dUpPpzQEuJmT2eLF5OAXv88N3HIblLGlk/y7JBliWdpOEzBzBs8XIKKDHkywcWH8dkWqEWnxR9HwlbvH46C6vMM4YLz3Rk7wHZ9Zs+yPQxbQHFmvbSp6LvI2GbE2aiAJDxSdj3ITVrzRZq8DUWCZu8CtkJvPFvFfuchhIzac+QxMtJ4NkyO5v1JhyOhuMliyKmyHiZBPicpjyirnNtL89KYladIan9npn8FtzwoF0AVyu5uiIWMUni8WsPUAqUQJcHHgYsQFh0H5CUC02L+QLAC11IAhZwLheSgMw/om9Q7m1ZK7JOsgAAAABJRU5ErkJggg==";
                case "chunky plus": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAPUlEQVR4nMXOOwoAIAwE0Vnvf+e18IMhKFppFcjwomwDIKkN+ck2ZbPMNRCk5UII38UhpaDLn/84sVNzLVbxsxQK66rOnQAAAABJRU5ErkJggg==";
                case "circle": return "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAYAAADED76LAAABhWlDQ1BJQ0MgUHJvZmlsZQAAeJx9kT1Iw0AcxV9TtaIVBTuIOmSoThZERRylikWwUNoKrTqYXPohNGlIUlwcBdeCgx+LVQcXZ10dXAVB8APEydFJ0UVK/F9SaBHjwXE/3t173L0DhFqJqWbbOKBqlpGMRcVMdkUMvKIbfejAEESJmXo8tZCG5/i6h4+vdxGe5X3uz9Gj5EwG+ETiWaYbFvE68fSmpXPeJw6xoqQQnxOPGXRB4keuyy6/cS44LPDMkJFOzhGHiMVCC8stzIqGSjxFHFZUjfKFjMsK5y3OaqnCGvfkLwzmtOUU12kOI4ZFxJGACBkVbKAECxFaNVJMJGk/6uEfdPwJcsnk2gAjxzzKUCE5fvA/+N2tmZ+ccJOCUaD9xbY/RoDALlCv2vb3sW3XTwD/M3ClNf3lGjDzSXq1qYWPgN5t4OK6qcl7wOUOMPCkS4bkSH6aQj4PvJ/RN2WB/luga9XtrbGP0wcgTV0t3QAHh8BogbLXPN7d2drbv2ca/f0AcCJypllzgSYAAABaSURBVHichY/RCcAgDESfDuMqQpw1ncCZLLhA+tEobSj0wUG4HCEHNwVQYLoO9/ZyABY0VkgBq7XaQkRWSPGTFvHAzPyQgQ7QWtvmY+4AJaV0xifdezX5rHkBA+Q5eLIiGpIAAAAASUVORK5CYII=";
                case "cross": return "iVBORw0KGgoAAAANSUhEUgAAAAwAAAAMCAYAAABWdVznAAAAPElEQVR4nGP8//8/AxYAE2REl2DCphofoL0GFhziGG5H1oDua3TFKPJkOQmn9dhsxGXDf3SnkO0k2msAAAv8CBv+J3ZPAAAAAElFTkSuQmCC";
                case "dark diamond": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAABhGlDQ1BJQ0MgUHJvZmlsZQAAeJx9kT1Iw0AcxV9TRSkVBwuKOGRonexiRRxLFYtgobQVWnUwufQLmjQkKS6OgmvBwY/FqoOLs64OroIg+AHi6uKk6CIl/i8ptIjx4Lgf7+497t4BQqvGVLMvDqiaZWSSCTFfWBUHXhFAEKOIICYxU09lF3PwHF/38PH1LsqzvM/9OYaUoskAn0gcZ7phEW8Qz25aOud94hCrSArxOfGUQRckfuS67PIb57LDAs8MGbnMPHGIWCz3sNzDrGKoxDPEYUXVKF/Iu6xw3uKs1hqsc0/+wmBRW8lyneYEklhCCmmIkNFAFTVYiNKqkWIiQ/sJD/+440+TSyZXFYwcC6hDheT4wf/gd7dmKTbtJgUTQP+LbX9EgIFdoN207e9j226fAP5n4Err+ustYO6T9GZXCx8Bw9vAxXVXk/eAyx1g7EmXDMmR/DSFUgl4P6NvKgAjt0Bgze2ts4/TByBHXS3fAAeHwGSZstc93j3Y29u/Zzr9/QAHc3LiC+VReAAAAJNJREFUeJyNkDsOAjEMRMdQI9hF3jsgcQMQNbegpsqF01CCQpcWPQoShLIpGMmN5/lr+hGwkrSXlCXdzeyhVsAABCCVCMCmB52B6O7Z3TMQgQuwrpCX6ghkSXzSVDgAk4ATkNz9C9UonRNwWEh6zRaeaylg+mP0UPccgWvnmCPg7eVj5z3b6lsDu6RdefjNzJ7VewNyVrX/e0ljMwAAAABJRU5ErkJggg==";
                case "diamond": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAcklEQVR4nJWQywnEMAxEX1KH+9hCUohRGSlt+8hpzgYfjFEuMqxDWJIBgdA89FuYlYBP5F/gmFx3H1AGakQGUnhTpx1okoqkArSopV8oA83MuofMrAecB7wBVVLxi6JzBbaVF3o8+vExf98zmOVmjduHn8G4YXw9M5RzAAAAAElFTkSuQmCC";
                case "dot": return "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAYAAADED76LAAAAZklEQVR4nIXPwQnDQAxE0bfuIBe3YNy4dotwMc41GFyCcogCJiHkg0CMhmHUMhO01mbcvDjxyEzKsGLgqBmYy2zGiIg9i4jYr6YFR35QScvkD1MV2nrv97dY+1Y3v0qu0C5pX2/CE/ZiPhIntsABAAAAAElFTkSuQmCC";
                case "outlined plus": return "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAVklEQVR4nN2SMQ7AMAgDz1X//2V3qLqkOKXKFm8IdIITIsdDrWromACwjT1yfgA62QBw8radUs4J8JfpFEnrJ4jJCc9mUvlDwO0gddc/sZMNAFlvU+IFejsTGMmz0YEAAAAASUVORK5CYII=";
                case "pinhole": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAbklEQVR4nJWQUQ3DMAwFT9NQhEB4mI0RpBCKJSD82IyG+5NMnaK22knvy6cn27BSRm5pQI60W8nM0swu5Qaku6eklJTuvshlNknKiaRzc3k9LT15Ax9gi4i91vod9N6JCIBtOP8d8yM/SefjlocfG0M/Yk1SZxgAAAAASUVORK5CYII=";
                // "plus", "chunky plus" and "outlined plus" are separate names. A name matches
                // only its own label, never a longer or shorter one that contains it.
                case "plus": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAK0lEQVR4nGP8//8/AxqACTAiCzKhq8IFqK+QhQHhJnSAIk6SiYxoYoPN1wC5RgcU0AuUbwAAAABJRU5ErkJggg==";
                case "square": return "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAYAAACp8Z5+AAAAFklEQVR4nGP8////fwYkwMSABggLAAAGXQQE3kxYjAAAAABJRU5ErkJggg==";
                case "star": return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAWElEQVR4XmP8//8/AxpogPJhNASAFCLhkP8IAGLD5ZjQTAtB4iOz4SaCdK9AMg0GQGJgk0FGN2BRgA4a0K3GDaAOJspqZF8juxPExunrNUh2I7MZGIkNcABIp7pB709GGgAAAABJRU5ErkJggg==";
            }
            // Reached when no case matched, and also when name is null, because a null string
            // matches none of the constant labels. Callers must check for null before decoding.
            return null;
        }
    }
}
