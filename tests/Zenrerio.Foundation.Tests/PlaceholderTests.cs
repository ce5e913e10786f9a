namespace Zenrerio.Foundation.Tests;
